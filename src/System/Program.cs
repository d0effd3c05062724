/*
 * Connects to the local SQLEXPRESS instance with Windows authentication against master and runs a
 * fixed T-SQL batch that puts the TPGE database into emergency mode, checks it, repairs it in
 * single-user mode allowing data loss, then returns it to multi-user. Main detaches from the
 * console and then runs that batch. The class also holds a routine that sets mixed login mode and
 * enables the sa login, and one that restarts a named SQL service through WMI by polling its
 * state. All of them share ServerName and build connections through getConnectionString.
 */
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Wmi;
using System;

namespace JallaTia
{
    internal class Program
    {
        #region ServerName Information
        /// <summary>
        /// Named-instance address; a machine called PC1 gives "PC1\SQLEXPRESS".
        /// </summary>
        static string ServerName = Environment.MachineName + @"\SQLEXPRESS";
        #endregion

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool FreeConsole();
        static void Main(string[] args)
        {
            FreeConsole();
            ExecuteQuery();
        }
        #region Methods

        static void ExecuteQuery()
        {
            // SMO's ExecuteNonQuery splits on GO. REPAIR_ALLOW_DATA_LOSS requires single-user
            // mode, so SINGLE_USER WITH ROLLBACK IMMEDIATE must come first to drop other sessions,
            // and MULTI_USER comes last to reopen access.
            string script = @"EXEC sp_resetstatus 'TPGE'
GO
ALTER DATABASE TPGE SET EMERGENCY
GO
DBCC checkdb('TPGE')
GO
ALTER DATABASE TPGE SET SINGLE_USER WITH ROLLBACK IMMEDIATE
GO
DBCC CheckDB ('TPGE', REPAIR_ALLOW_DATA_LOSS)
GO
ALTER DATABASE TPGE SET MULTI_USER
GO";
            Server srv = new Server(ServerName);
            try
            {
                srv.ConnectionContext.ConnectionString = getConnectionString("master");
                srv.ConnectionContext.Connect();
                srv.ConnectionContext.ExecuteNonQuery(script);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Operation failed." + ex.Message);
            }
            finally
            {
                // Runs even when Connect throws.
                srv.ConnectionContext.Disconnect();
            }
        }

        static void AlterAuthenticationMode()
        {
            try
            {
                Server srv = new Server(ServerName);
                srv.ConnectionContext.ConnectionString = getConnectionString("master");
                srv.ConnectionContext.Connect();
                // Any exception in this block is discarded without a message.
                srv.Settings.LoginMode =
                    ServerLoginMode.Mixed;
                Login loginObj = new Login(srv, "sa");
                loginObj.LoginType = LoginType.SqlLogin;
                loginObj.PasswordExpirationEnabled = false;
                loginObj.PasswordPolicyEnforced = false;
                loginObj.Enable();
                loginObj.ChangePassword("<sa-password>");
                srv.Alter();
            }
            catch (Exception)
            {
            }
        }

        static string getConnectionString(string DatabaseName)
        {
            // For "master" this yields "Data Source = PC1\SQLEXPRESS;Initial Catalog =
            // master;Trusted_Connection=True;".
            return @"Data Source = " + ServerName + ";Initial Catalog = " + DatabaseName + ";Trusted_Connection=True;";
        }

        static void RestartSQLServerService(string ServiceName)
        {
            ManagedComputer mc = new ManagedComputer();
            Service service = mc.Services[ServiceName];

            // Only the SQLBrowser service has its start mode set to Auto before the restart.
            if (ServiceName == "SQLBrowser")
            {
                service.StartMode = Microsoft.SqlServer.Management.Smo.Wmi.ServiceStartMode.Auto;
                service.Alter();
            }
            try
            {
                if (service.ServiceState == ServiceState.Running)
                {
                    service.Stop();
                    // Refresh re-reads the state, so this loop ends only once the service reports
                    // Stopped.
                    while (service.ServiceState != ServiceState.Stopped)
                        service.Refresh();
                    service.Start();
                    // Ends as soon as the state leaves Stopped, so the method can return while the
                    // service is still starting.
                    while (service.ServiceState == ServiceState.Stopped)
                        service.Refresh();
                }
                else
                {
                    service.Start();
                    while (service.ServiceState == ServiceState.Stopped)
                        service.Refresh();
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
