// Runs each test in its own try/catch, prints each failure and ends with "N passed, N failed".
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using Britetec.Pdlib;

class Tests
{
	/// <summary>
	/// Signature shared by each test method and by the anonymous actions passed to Throws.
	/// </summary>
	delegate void Test();

	static int passed = 0;
	static int failed = 0;
	/// <summary>
	/// Both strings collect output across calls, each entry ended by ";", and are compared whole;
	/// Load clears them for each new driver.
	/// </summary>
	static string frames;
	static string changes;

	static void Transmit(byte [] data)
	{
		// Bytes are written as hex pairs separated by spaces, so a frame reads like "FF 01 00 07
		// 00 03 0B;".
		frames += BitConverter.ToString(data).Replace("-", " ") + ";";
	}

	static void Changed(string name, string value)
	{
		changes += name + "=" + value + ";";
	}

	static Driver Load(string config)
	{
		frames = "";
		changes = "";
		Driver driver = new Driver("Pelco-D", config, new TxCallback(Transmit));
		driver.UserInterfaceChanged += new UiCallback(Changed);
		return driver;
	}

	static void Expect(object expected, object actual, string what)
	{
		// object.Equals compares boxed values and structs such as Size by value and accepts null
		// on either side.
		if (!object.Equals(expected, actual))
			throw new Exception(what + ": expected " + expected + ", got " + actual);
	}

	static void Throws(Type type, string what, Test action)
	{
		try
		{
			action();
		}
		catch (Exception e)
		{
			// IsInstanceOfType also accepts subclasses, so typeof(Exception) passes for any thrown
			// exception.
			if (type.IsInstanceOfType(e))
				return;
			throw new Exception(what + ": threw " + e.GetType().Name);
		}
		// This throw sits outside the try, so the catch above never swallows it.
		throw new Exception(what + ": threw nothing");
	}

	static void Models()
	{
		Expect(true, Array.IndexOf(Driver.getModelList(), "Pelco-D") >= 0, "built-in models");
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, "A.drv"), "");
		File.WriteAllText(Path.Combine(folder, "B.drv"), "");
		string [] list = Driver.getModelList(folder);
		// Sorted because the test does not rely on the order the folder listing returns.
		Array.Sort(list);
		Expect("A.drv,B.drv", string.Join(",", list), "folder models");
		Directory.Delete(folder, true);
		// The folder was just deleted, so this checks the result for a folder that no longer
		// exists.
		Expect(null, Driver.getModelList(folder), "missing folder");
	}

	static void LoadDriver()
	{
		Expect("7", Load("7").Capabilities.Attributes["address"].Value, "address");
		Throws(typeof(InvalidOperationException), "unknown model", delegate { new Driver("Nope", new TxCallback(Transmit)); });
		Throws(typeof(InvalidOperationException), "address 256", delegate { Load("256"); });
	}

	static void Capabilities()
	{
		Driver driver = Load("");
		XmlNode node = driver.Capabilities;
		Expect("capabilities", node.Name, "node");
		Expect("Pelco-D", node.Attributes["model"].Value, "model");
		Expect(true, object.ReferenceEquals(node, driver.Capabilities), "second read is the same node");
	}

	static void Execute()
	{
		Driver driver = Load("");
		driver.Execute(Tag.GotoPreset, 3);
		// The last byte equals the sum of the bytes after FF: 01+00+07+00+03 = 0B.
		Expect("FF 01 00 07 00 03 0B;", frames, "preset frame");
		Throws(typeof(ArgumentOutOfRangeException), "preset 0", delegate { driver.Execute(Tag.GotoPreset, 0); });
		driver.Execute(Tag.AutoFocusOn, 0);
		Expect("AutoFocus=1;", changes, "changes");
		// Cleared by hand because the next driver is built without Load.
		frames = "";
		new Driver("Pelco-D", new TxCallback(Transmit)).Execute(Tag.AutoFocusOn, 0);
		Expect("FF 01 00 2B 00 00 2C;", frames, "frame with no handler");
	}

	static void Move()
	{
		Driver driver = Load("");
		driver.MovePtz(20, -10, 1);
		// Speeds 20 and -10 appear as 14 and 0A, and 01+00+32+14+0A = 51.
		Expect("FF 01 00 32 14 0A 51;", frames, "move frame");
		Throws(typeof(ArgumentOutOfRangeException), "speed 64", delegate { driver.MovePtz(64, 0, 0); });
	}

	static void Icon()
	{
		Driver driver = Load("");
		Expect(new Size(16, 16), driver.GetIcon(0).Size, "icon size");
		Throws(typeof(Exception), "icon 9", delegate { driver.GetIcon(9); });
	}

	static void HandleEvent()
	{
		Driver driver = Load("");
		driver.HandleEvent("Patrol", "1");
		Expect("FF 01 00 23 00 00 24;", frames, "patrol frame");
		Expect("Patrol=1;", changes, "changes");
	}

	static void Run(string name, Test test)
	{
		try
		{
			// passed is counted only when the test returns without throwing.
			test();
			passed++;
		}
		catch (Exception e)
		{
			failed++;
			Console.WriteLine("FAILED " + name + ": " + e.Message);
		}
	}

	static int Main()
	{
		Run("models", new Test(Models));
		Run("load", new Test(LoadDriver));
		Run("capabilities", new Test(Capabilities));
		Run("execute", new Test(Execute));
		Run("move", new Test(Move));
		Run("icon", new Test(Icon));
		Run("event", new Test(HandleEvent));
		Console.WriteLine(passed + " passed, " + failed + " failed");
		// A nonzero exit code signals that at least one test failed.
		return failed == 0 ? 0 : 1;
	}
}
