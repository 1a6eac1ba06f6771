using System;
using System.IO;
using System.Diagnostics;
using Evtanix.Umra.Commander.Classes;

namespace Evtanix.Umra.Commander {

    /// <summary>
    /// The Evtanix.Umra.Commands entry point class
    /// </summary>
    class Program {
        /// <summary>
        /// Evtanix.Umra.Commands entry point 
        /// </summary>
        /// <param name="args">The command line args </param>
        static void Main(string[] args) {
            Console.WriteLine("Welcome to the Evtanix.Umra maintainence tool");
            Console.WriteLine("******************************************");

            // BaseDirectory ends with a separator, so plain concatenation gives the full path of
            // the UI executable beside this helper.
            string umraAppPath = AppDomain.CurrentDomain.BaseDirectory + "Evtanix.Umra.UI.exe";
            if (File.Exists(umraAppPath)) {
                bool isCommadRight = false;
                // Entries are lowercased to match the lowercased input, making the comparison
                // case-insensitive.
                string[] commands = {
                                     "FixLogin".ToLower() , "Settings".ToLower() , 
                                     "Database".ToLower() , "ConvertProductsIntoXmlFiles".ToLower() , 
                                     "ConvertDraftsIntoXmlFiles".ToLower() , "ConvertOrdersIntoXmlFiles".ToLower() , 
                                     "RemoveAmazonChangeDetails".ToLower()
                                    };
                string command = "";
                while (!isCommadRight) {
                    Console.WriteLine("Enter the command");
                    Console.Write("> ");
                    // ReadLine returns null at end of input: then no command comes, and the tool ends.
                    command = Console.ReadLine()?.ToLower();
                    if (command == null) return;
                    // The string[] converts to object[] through array covariance, which selects
                    // this extension over any LINQ Contains.
                    isCommadRight = commands.Contains(command);
                    if (!isCommadRight)
                        Console.WriteLine("Please type true command");
                } // end of while

                // The chosen lowercase command is passed as the sole argument; the helper does not
                // wait for the UI to exit.
                Process.Start(umraAppPath, command);
            } // end of if
            else {
                Console.WriteLine("The Evtanix Umra UI application is not found in the current directory");
                Console.WriteLine("Please copy the maintainence application to the UI application and run it again");
                Console.WriteLine("Press enter to continue...");
                Console.Read();
            } // end of else
        }
    }
}
