/*
 * Wraps a native driver library through P/Invoke so managed code can list device models and drive
 * one model's device. The static model-list call returns all names, and each Driver loads a native
 * handle in its constructor that every instance method then passes to native code. The finalizer
 * releases that handle. Native code calls back into txCallback and uiCallback, which copy the
 * outgoing bytes and UI name/value strings into managed objects and forward them to the user
 * delegate and the UserInterfaceChanged event. GC.KeepAlive after native calls keeps the finalizer
 * from releasing the handle while a call is still using it.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Britetec.Pdlib
{
	public delegate void TxCallback(byte [] data);
	public delegate void UiCallback(string name, string value);
	/// <summary>
	/// Each member is cast to int and passed unchanged as the tag argument of pd_execute.
	/// </summary>
	public enum Tag
	{
		Init = 3,
		Focus = 19,
		Iris = 20,
		AutoFocusOff = 32,
		AutoFocusOn = 33,
		AutoIrisOff = 34,
		AutoIrisOn = 35,
		PatrolOff = 36,
		PatrolOn = 37,
		SelectChannel = 101,
		GotoPreset = 102,
		StorePreset = 103,
		Aux = 104

	}

	public class Driver
	{
		/// <summary>
		/// cbData receives back the 0 that both constructors pass as the first argument of
		/// pd_loadDriver.
		/// </summary>
		delegate void cTxCallback(int cbData, IntPtr data, int len);
		delegate void cUiCallback(int cbData, IntPtr name, IntPtr value);

		[DllImport("pdlib.dll")]
            private static extern void test();

        
		[DllImport("pdlib.dll", CharSet = CharSet.Ansi)]
			private static extern IntPtr pd_getModelList(
			[MarshalAs(UnmanagedType.LPStr)] string path);

		[DllImport("pdlib.dll", CharSet = CharSet.Ansi)]
			private static extern IntPtr pd_loadDriver(int cbData,
			[MarshalAs(UnmanagedType.LPStr)] string model,
			[MarshalAs(UnmanagedType.LPStr)] string config,
			cTxCallback transmitCallback, cUiCallback uiCallback);
		
		[DllImport("pdlib.dll", CharSet = CharSet.Ansi)]
			private static extern void pd_releaseDriver(IntPtr descr);
		[DllImport("pdlib.dll")]
			private static extern IntPtr pd_getCapabilities(IntPtr descr);
		[DllImport("pdlib.dll")]
			private static extern int pd_execute(IntPtr descr, int tag, int value);
		[DllImport("pdlib.dll")]
			private static extern int pd_movePtz(IntPtr descr, int pan, int tilt, int zoom);
		[DllImport("pdlib.dll")]
			private static extern IntPtr pd_getIcon(IntPtr descr, int index, ref int length);
		[DllImport("pdlib.dll")]
			private static extern void pd_handleEvent(IntPtr descr, 
			[MarshalAs(UnmanagedType.LPStr)] string name, 
			[MarshalAs(UnmanagedType.LPStr)] string value);

        
    

		/// <summary>
		/// The native result is read as an array of pointers to ANSI strings that ends at a zero
		/// pointer. It is walked twice, once to count and once to copy. For example, pointers A, B,
		/// 0 give cnt 2 and a two-string array. A zero result returns null.
		/// </summary>
		public static string[] getModelList(string path)
		{
			IntPtr ptr = pd_getModelList(path);
			if (ptr == IntPtr.Zero)
				return null;

			int cnt = 0;

			for (IntPtr p = ptr; Marshal.ReadIntPtr(p) != IntPtr.Zero; p += IntPtr.Size)
				cnt++;

			string[] list = new string[cnt];
			int i  = 0;
			for (IntPtr p = ptr; Marshal.ReadIntPtr(p) != IntPtr.Zero; p += IntPtr.Size)
			{
				list[i] = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(p));
				i++;
			}
			
			return list;
		}

		/// <summary>
		/// Same walk as the overload above, with null passed as the path.
		/// </summary>
		public static string[] getModelList()
		{
			IntPtr ptr = pd_getModelList(null);
			if (ptr == IntPtr.Zero)
				return null;

			int cnt = 0;

			for (IntPtr p = ptr; Marshal.ReadIntPtr(p) != IntPtr.Zero; p += IntPtr.Size)
				cnt++;

			string[] list = new string[cnt];
			int i  = 0;
			for (IntPtr p = ptr; Marshal.ReadIntPtr(p) != IntPtr.Zero; p += IntPtr.Size)
			{
				list[i] = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(p));
				i++;
			}
			
			return list;
		}
		/// <summary>
		/// Copies len bytes out of native memory before the user delegate runs, so the delegate
		/// receives a managed array. A len of 0 gives an empty array.
		/// </summary>
		private void txCallback(int cbData, IntPtr cdata, int len)
		{
			byte [] buf = new byte[len];

			Marshal.Copy(cdata, buf, 0, len);

			if (userTxCb != null)
				userTxCb(buf);
		}
		
		
		/// <summary>
		/// Both strings are converted before the event is raised. With no subscribers, the update
		/// is dropped.
		/// </summary>
		private void uiCallback(int cbData, IntPtr cname, IntPtr cvalue)
		{
			string name = Marshal.PtrToStringAnsi(cname);
			string value = Marshal.PtrToStringAnsi(cvalue);
			
			if (UserInterfaceChanged != null)
				UserInterfaceChanged(name, value);
		}
		public event UiCallback UserInterfaceChanged;	
		private IntPtr handle;
		/// <summary>
		/// These fields keep the delegates handed to pd_loadDriver referenced for the instance's
		/// lifetime, so the garbage collector does not reclaim them while native code may still
		/// invoke them.
		/// </summary>
		private cTxCallback txCb;
		private cUiCallback uiCb;
		private TxCallback userTxCb;
		private UiCallback userUiCb;
		private XmlNode capabilities = null;

		public Driver(string model, TxCallback transmitCallback)
		{
			userTxCb = transmitCallback;
			txCb = new cTxCallback(txCallback);
			uiCb = new cUiCallback(uiCallback);

			handle = pd_loadDriver(0, model, "", txCb, uiCb);
			// Throwing here means any constructed Driver holds a non-zero handle.
			if (handle == IntPtr.Zero)
				throw new InvalidOperationException();
		}

		public Driver(string model, string config, TxCallback transmitCallback)
		{
			userTxCb = transmitCallback;
			txCb = new cTxCallback(txCallback);
			uiCb = new cUiCallback(uiCallback);
			handle = pd_loadDriver(0, model, config, txCb, uiCb);
			if (handle == IntPtr.Zero)
				throw new InvalidOperationException();
		}

		// Releases the native driver once the instance is collected.
		~Driver()
		{
			if (handle != IntPtr.Zero)
				pd_releaseDriver(handle);
		}

		public XmlNode Capabilities
		{
			get
			{
				// The parsed node is cached after the first success. A zero pointer returns null
				// without caching, so the next read calls native code again.
				if (capabilities != null)
					return capabilities;

				IntPtr ptr = pd_getCapabilities(handle);
				if (ptr == IntPtr.Zero) 
					return null;

				XmlDocument doc = new XmlDocument();
				// The text is set as the InnerXml of a temporary root element, and its first child
				// is returned.
				XmlNode root = doc.CreateElement("root");
				string text = Marshal.PtrToStringAnsi(ptr);
				GC.KeepAlive(this);
				root.InnerXml = text;
				capabilities = root.FirstChild;

				return capabilities;
			}
		}

		public void Execute(Tag tag, int value)
		{
			// Any non-zero native status becomes ArgumentOutOfRangeException.
			if (pd_execute(handle, (int)tag, value) != 0)
				throw new ArgumentOutOfRangeException();
			GC.KeepAlive(this);
		}
		public void MovePtz(int pan, int tilt, int zoom)
		{
			if (pd_movePtz(handle, pan, tilt, zoom) != 0)
				throw new ArgumentOutOfRangeException();
			GC.KeepAlive(this);
		}
		public Image GetIcon(int index)
		{
			int len = 0;
			IntPtr ptr = pd_getIcon(handle, index, ref len);
			// A zero pointer or zero length is rejected. Otherwise the bytes are copied and
			// decoded by Bitmap from a MemoryStream.
			if (ptr == IntPtr.Zero || len == 0)
				throw new ArgumentOutOfRangeException();
			byte [] buf = new byte[len];
			Marshal.Copy(ptr, buf, 0, len);
			GC.KeepAlive(this);
			MemoryStream stream = new MemoryStream(buf);
			return new Bitmap(stream);
		}
			
		public void HandleEvent(string name, string value)
		{
			pd_handleEvent(handle, name, value);
			GC.KeepAlive(this);
		}	
	}
	
	
	
}
