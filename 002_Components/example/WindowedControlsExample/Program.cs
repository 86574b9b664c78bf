using System;
using System.Collections.Generic;
using System.Windows;
using Components.UI.WindowedControls;
using Framework.UI;

namespace WindowedControlsExample
{
    /// <summary>
    /// Opens the browser dialog (on the address given as argument, else a blank page), then each dialog model through
    /// DialogModel.OpenDialog, and lists the answers.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            var browser = new Browser_Dialog { Width = 800, Height = 600 };
            browser.Navigate(args.Length > 0 ? args[0] : "about:blank");
            browser.ShowDialog();

            var models = new DialogModel[]
            {
                new CancelDialogModel("Stop the transfer?", "Cancel Dialog"),
                new OkCancelDialog("Quit now?", "Warning"),
                new CancelWithProgressDialogModel("Copying files...", "Progress") { PercentComplete = 40 },
                new CommentDisplayNameDialogModel("Camera 1", "Stage left"),
                new DisplayWarningDialog("Warning", "This is not the expected installer."),
                new DisplayWarningDialogNoCancel("Error", "The port is in use."),
                new DisplayWarningDialogWithURLNoCancelButton("Warning", "Port forwarding is needed.", "https://example.com/", "Click here"),
            };
            var answers = new List<string>();
            foreach (var model in models)
                answers.Add(model.GetType().Name + ": " + DialogModel.OpenDialog(model, null).DialogResult);
            MessageBox.Show(string.Join(Environment.NewLine, answers), "Answers");
            application.Shutdown();
        }
    }
}
