using log4net.Config;
using System;
using System.Threading;
using System.Windows.Forms;

namespace velteren
{
    static class Program
    {
        /// <summary>
        /// Opens the link of the command line, such as edrewe://open?berater=1&amp;mandant=2&amp;wirtschaftsjahr=1.1.2024.
        /// An opener that already runs is handed the link and opens it.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            if (args.Length == 0)
            {
                return;
            }

            bool createdNew;
            using (new Mutex(true, "velteren", out createdNew))
            {
                if (!createdNew)
                {
                    MessageHandler.SendUrl(Application.ProductName, args[0]);
                    return;
                }

                Application.EnableVisualStyles();
                Application.Run(new EdAppOpener(new EdUrl(args[0])));
            }
        }
    }
}
