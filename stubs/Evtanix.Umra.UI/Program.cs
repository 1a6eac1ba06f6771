// Stand-in for the Evtanix Umra UI application, the host program that the Umra Commander starts.
// It only shows that it was started and with which command: it prints the command and appends it
// to Evtanix.Umra.UI.log beside itself.
using System;
using System.IO;

namespace Evtanix.Umra.UI {
    class Program {
        static void Main(string[] args) {
            string command = string.Join(" ", args);
            Console.WriteLine("Evtanix.Umra.UI started with command: " + command);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evtanix.Umra.UI.log"), command + Environment.NewLine);
        }
    }
}
