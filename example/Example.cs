// Does the calling program's part: lists the models, loads one and calls each job of Driver.
// Arguments: a model and a config (the camera address), e.g. "Pelco-D 7"; by default the first
// listed model with no config.
using System;
using System.Xml;
using Britetec.Pdlib;

class Example
{
	static void Transmit(byte [] data)
	{
		Console.WriteLine("frame: " + BitConverter.ToString(data).Replace("-", " "));
	}

	static void Changed(string name, string value)
	{
		Console.WriteLine("changed: " + name + " = " + value);
	}

	static void Main(string [] args)
	{
		string [] models = Driver.getModelList();
		foreach (string model in models)
			Console.WriteLine("model: " + model);

		Driver driver;
		if (args.Length > 1)
			driver = new Driver(args[0], args[1], new TxCallback(Transmit));
		else
			driver = new Driver(args.Length > 0 ? args[0] : models[0], new TxCallback(Transmit));
		driver.UserInterfaceChanged += new UiCallback(Changed);

		Console.WriteLine(driver.Capabilities.OuterXml);
		driver.MovePtz(20, -10, 1);
		driver.Execute(Tag.GotoPreset, 3);
		XmlNode control = driver.Capabilities.SelectSingleNode("control");
		driver.HandleEvent(control.Attributes["name"].Value, "1");
		Console.WriteLine("icon: " + driver.GetIcon(0).Size);
	}
}
