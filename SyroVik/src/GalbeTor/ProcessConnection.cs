/*
 * Builds WMI connection settings and opens a management scope on a named machine. ConnectionScope
 * applies the options it is given and connects before returning, so the usual order is
 * ProcessConnectionOptions first, then ConnectionScope.
 */
using System.IO;
using System.Management;

namespace GalbeTor
{
    class ProcessConnection
    {
        public static ConnectionOptions ProcessConnectionOptions() 
        { 
            ConnectionOptions options = new ConnectionOptions(); 
            options.Impersonation = ImpersonationLevel.Impersonate; 
            options.Authentication = AuthenticationLevel.Default; 
            options.EnablePrivileges = true; 
            return options; 
        } 


        public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path) 
        { 
            ManagementScope connectScope = new ManagementScope(); 
            // The machine name and path are joined with no separator, so the path must start with
            // a backslash: machine "PC1" with path "\root\cimv2" gives \\PC1\root\cimv2.
            connectScope.Path = new ManagementPath( @"\\" + machineName + path ); 
            connectScope.Options = options; 
            connectScope.Connect(); 
            return connectScope; 
        } 
	}
}
