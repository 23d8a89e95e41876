using System;
using System.Windows.Forms;
using RevitAddonUpdater.Core;

namespace RevitAddonUpdater
{
    internal static class Program
    {
        /// <summary>Started by the add-in's launcher with the update it found.</summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            Log.Start("Updater " + typeof(Program).Assembly.GetName().Version + " started.");
            var options = Options.Parse(args);
            Log.Info("Options: " + options);

            Application.EnableVisualStyles();
            Application.Run(new UpdateForm(options));
        }
    }
}
