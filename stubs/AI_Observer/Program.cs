// Stand-in for the package's AI_Observer.exe. The real observer needs a logged-in MT5 terminal and a
// licence agent, neither of which is here. Like the real one it appends to observer_runtime.log in the
// data folder above its runtime folder; it logs that it found no MT5 terminal, writes no status file
// (so never an authorised one) and runs until it is ended.
using System;
using System.IO;
using System.Threading;

string dataFolder = Path.GetDirectoryName(Path.GetDirectoryName(Environment.ProcessPath));
File.AppendAllText(Path.Combine(dataFolder, "observer_runtime.log"),
    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " WARNING Unable to connect to a logged-in MT5 terminal; retrying.\n");
Thread.Sleep(Timeout.Infinite);
