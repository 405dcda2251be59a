// Stand-in for Windows PowerShell's RunspaceConfiguration, which PowerShell 7 no longer has.
// It holds only the members that Exch2013 calls and hands them on to PowerShell 7's
// InitialSessionState.
namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        private readonly InitialSessionState state;

        private RunspaceConfiguration(InitialSessionState state)
        {
            this.state = state;
        }

        // Windows PowerShell's configuration started with the default set of cmdlets.
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration(InitialSessionState.CreateDefault());
        }

        // PowerShell 7 refuses ImportPSSnapIn and takes a module of that name instead. A module
        // that is not installed does not stop the runspace from opening.
        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            state.ImportPSModule(name);
        }

        // Lets RunspaceFactory.CreateRunspace take the configuration as PowerShell 7's state.
        public static implicit operator InitialSessionState(RunspaceConfiguration configuration)
        {
            return configuration.state;
        }
    }
}
