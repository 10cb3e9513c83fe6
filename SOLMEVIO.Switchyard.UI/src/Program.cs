/*
 * Turns unhandled UI-thread exceptions into a message box, loads the workspace, builds the session
 * with its credential and license services, and runs the main form, which shows any load problem
 * once it appears.
 */
using SOLMEVIO.Switchyard.Core.Status;
using SOLMEVIO.Switchyard.ViewModels;

namespace SOLMEVIO.Switchyard.UI;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        ApplicationConfiguration.Initialize();

        // CatchException routes UI-thread exceptions to the ThreadException handler below instead
        // of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            MessageBox.Show("Something went wrong: " + e.Exception.Message, UiInfo.Name,
                MessageBoxButtons.OK, MessageBoxIcon.Error);

        var editor = new WorkspaceEditorModel(null);
        var loadProblem = editor.TryLoad();
        var session = new SwitchyardSession(editor, new CredentialService(ChainedCredentialStore.Default()), new Switchyard.Licensing.AppLicenseGate());
        Application.Run(new MainForm(session, loadProblem));
        return 0;
    }
}
