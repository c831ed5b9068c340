namespace EVBENIA.Agent.Configuration
{
    using System;
    using System.Windows.Forms;
    using EVBENIA.Agent.Configuration.Helpers;
    using EVBENIA.Entity.ConfigUtility;
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            // Runs before the main form opens so the session id, user name and address are set
            // before any form writes an audit entry.
            AuditLogHelper.ApplicationStart();
            Application.Run(new Configurations());
            // Runs after the main form closes; passing true also disconnects from the hub once the
            // close entry is committed.
            AuditLogHelper.ApplicationClosed(true);
        }
    }
}
