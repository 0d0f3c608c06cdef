/*
 * Command-line entry point that runs one of two Exchange checks and reports the answer as the
 * process exit code. "GetServerRole <name>" logs to its own file and returns 4 for Edge, 3 for
 * Mailbox with ClientAccess, 2 for ClientAccess, 1 for Mailbox and 0 for an unknown role or an
 * error. "GetClusterType [name]" returns 0 for NonShared, 1 for Shared, -1 when neither is found
 * and -2 on an exception. Command names are compared without regard to case, and a missing or
 * unrecognized command returns -1.
 */
using System;

namespace instDetectClusterType {
    internal class Program {
        private static int Main(string[] args) {
            if (args.Length >= 1) {
                if (string.Compare(args[0], "GetServerRole", true) == 0) {
                    logger roleLog = new logger("instDetectServerRoleType.log");
                    roleLog.Log("==>", "[program.cs] instDetectServerRoleType::Main");
                    int returnValue = 0;
                    // A server name is required here; the command alone returns -1, the same code
                    // as invalid parameters.
                    if (args.Length == 1) {
                        roleLog.Log("error", "Invalid parameters, exit");
                        return -1;
                    }
                    string classicRemoteServerName = args[1];
                    try {
                        DetectServerRoleType detectServerRoleType = new DetectServerRoleType(ref roleLog);
                        // Upper-casing makes the substring checks below case-insensitive; for
                        // example, "Mailbox, ClientAccess" contains both names and gives 3.
                        string serverRoleType = detectServerRoleType.GetServerRoleType(classicRemoteServerName).ToUpper();
                        bool containsMailBox = serverRoleType.Contains("MAILBOX");
                        bool containsCA = serverRoleType.Contains("CLIENTACCESS");
                        // Edge is tested first, so any role text containing EDGE returns 4
                        // whatever else it names.
                        if (serverRoleType.Contains("EDGE")) {
                            roleLog.Log("dbg", "[program.cs] Server Role type is Edge");
                            returnValue = 4;
                        }

                        else if (containsCA && containsMailBox) {
                            roleLog.Log("dbg", "[program.cs] Server Role type is MailBox, ClientAccess");
                            returnValue = 3;
                        }

                        else if (containsCA) {
                            roleLog.Log("dbg", "[program.cs] Server Role type is ClientAccess");
                            returnValue = 2;
                        }

                        else if (containsMailBox) {
                            roleLog.Log("dbg", "[program.cs] Server Role type is MailBox");
                            returnValue = 1;
                        }

                        else {
                            roleLog.Log("dbg", "[program.cs] Server Role type is unknown");
                            returnValue = 0;
                        }
                    }
                    catch (Exception ex) {
                        roleLog.Log("err", "[program.cs] " + ex.Message);
                        // An exception gives 0, the same code as an unrecognized role.
                        returnValue = 0;
                    }
                    roleLog.Log("msg", "[program.cs] return code is:" + returnValue.ToString());
                    roleLog.Log("<==", "[program.cs] instDetectServerRoleType::Main");
                    return returnValue;
                }

                if (string.Compare(args[0], "GetClusterType", true) == 0) {
                    logger clusterLog = new logger("instDetectClusterType.log");
                    clusterLog.Log("==>", "[program.cs] instDetectClusterType::Main");
                    // -1 stays only when neither type string is returned, and it is then logged as
                    // a normal server.
                    int returnValue = -1;
                    try {
                        string clusterName = "";
                        // The name is taken only when exactly two arguments are given; otherwise
                        // it stays empty and GetClusterType checks every mailbox server.
                        if (args.Length == 2) {
                            clusterName = args[1];
                        }
                        DetectClusterType detectClusterType = new DetectClusterType(ref clusterLog);
                        string clusterType = detectClusterType.GetClusterType(clusterName);
                        // The comparison is exact and case-sensitive, so any other string,
                        // including the "" returned on failure, leaves -1.
                        if (clusterType == "NonShared") {
                            clusterLog.Log("dbg", "[program.cs] cluster type is ccr");
                            returnValue = 0;
                        }

                        else if (clusterType == "Shared") {
                            clusterLog.Log("dbg", "[program.cs] cluster type is scc");
                            returnValue = 1;
                        }
                    }
                    catch (Exception ex) {
                        clusterLog.Log("err", "[program.cs] " + ex.Message);
                        // -2 separates thrown errors, such as a failing PowerShell command, from
                        // the -1 returned when no type is found.
                        returnValue = -2;
                    }
                    if (returnValue == -1) {
                        clusterLog.Log("msg", "[program.cs] this is a normal server");
                    }
                    clusterLog.Log("msg", "[program.cs] return code is:" + returnValue.ToString());
                    clusterLog.Log("<==", "[program.cs] instDetectClusterType::Main");
                    return returnValue;
                }

                // An unrecognized first argument is logged to the cluster-type log file and
                // returns -1.
                logger unknownCommandLog = new logger("instDetectClusterType.log");
                unknownCommandLog.Log("error", "Invalid parameters, exit");
                return -1;
            }
            logger noArgumentLog = new logger("instDetectClusterType.log");
            noArgumentLog.Log("error", "Invalid parameters, exit");
            return -1;
        }
    }
}
