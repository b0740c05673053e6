/*
 * Runs a console listener that converts .rnp files to IFC. Main builds Settings from the
 * connection parameters, two file rules and a chunk size. It passes them to a Client together with
 * RengaConverter, then waits on a key press before exiting. Saved parameters are used unless the
 * first argument is "connect" or nothing has been saved. In those cases the user is prompted, and
 * the answers are saved for the next run.
 */
using System;
using System.Security;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.Common.Connection;
using PilotFilesListener;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;
using Ascon.Pilot.DataClasses;

namespace PilotRengaListener
{
    class Program
    {
        static void Main(string[] args)
        {
            var settings = new Settings()
            {
                ConnectionParams = InitConnectionParams(args),
                Rules = new[]
                {
                    new DRule()
                    {
                        // The two rules differ only in ChangeType: one is for Create and one for
                        // Update, both on the .rnp extension.
                        Id = new Guid("{EFEDF942-C61A-40C0-AACD-038067300569}"),
                        ChangeType = ChangeType.Create,
                        FileExtension = ".rnp"
                    },
                    new DRule()
                    {
                        Id = new Guid("{444B216E-507E-4E7A-8B22-CE337A390F4D}"),
                        ChangeType = ChangeType.Update,
                        FileExtension = ".rnp"
                    }
                },
                ChunkSize = 1024 * 1024
            };
            // RengaConverter is the conversion the client is given to use.
            var client = new Client(Logger.Instance, new RengaConverter(), new OperationManagerFactory());
            client.StartListen(settings);

            Console.ReadKey();
        }

        private static ConnectionParams InitConnectionParams(string[] args)
        {
            // Length is checked first, so args[0] is read only when an argument exists. "connect"
            // forces new input even when settings are saved.
            if (args.Length > 0 && args[0] == "connect")
            {
                return InputParameters();
            }
            // This line is reached only without "connect". If no file exists, the code falls
            // through to prompting.
            var connectionParams = ConnectionSettingsReader.Read();
            if (connectionParams != null)
            {
                return connectionParams;
            }

            return InputParameters();
        }

        private static ConnectionParams InputParameters()
        {
            Console.Write("server: ");
            string server = Console.ReadLine();
            Console.Write("login: ");
            string login = Console.ReadLine();
            Console.Write("password: ");
            SecureString password = GetPassword();
            Console.WriteLine();
            var connectionParams = new ConnectionParams
            {
                Server = server,
                UserName = login,
                Password = password
            };
            // The parameters are saved before being returned, so a later run without "connect"
            // reads them back instead of prompting.
            ConnectionSettingsReader.Save(connectionParams);
            return connectionParams;
        }

        private static SecureString GetPassword()
        {
            var pwd = new SecureString();
            while (true)
            {
                // Passing true keeps the pressed key from being echoed, so only the asterisks
                // written below appear.
                ConsoleKeyInfo i = Console.ReadKey(true);
                if (i.Key == ConsoleKey.Enter)
                {
                    break;
                }
                else if (i.Key == ConsoleKey.Backspace)
                {
                    // Backspace on an empty password is ignored, which keeps RemoveAt from getting
                    // index -1.
                    if (pwd.Length > 0)
                    {
                        pwd.RemoveAt(pwd.Length - 1);
                        // This moves the cursor back, blanks the last asterisk with a space, and
                        // moves back again.
                        Console.Write("\b \b");
                    }
                }
                else if (!char.IsControl(i.KeyChar))
                {
                    pwd.AppendChar(i.KeyChar);
                    Console.Write("*");
                }
            }
            return pwd;
        }
    }
}
