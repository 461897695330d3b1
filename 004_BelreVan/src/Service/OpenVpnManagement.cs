using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using BelreVan.Util;

namespace BelreVan.Service
{
    public class OpenVpnManagement : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private TcpClient _tcpClient;
        private StreamReader _reader;
        private StreamWriter _writer;


        // openvpn opens its management port a moment after it starts, so a refused connection is
        // tried again, every half second for ten seconds.
        private const int ManagementConnectAttempts = 20;
        private const int ManagementConnectRetryMilliseconds = 500;

        /// <summary>
        /// The socket read loop runs on a worker task until the management stream closes.
        /// Exceptions are caught and logged inside, so the returned task does not fault from them;
        /// a management port that still refuses after the retries ends in the ERROR state.
        /// </summary>
        public Task Connect(string username, string password)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // The exception filter lets the 20th refusal escape to the outer
                    // SocketException catch, which publishes ERROR. A successful attempt leaves
                    // the loop through break.
                    for (var attempt = 1; ; attempt++)
                    {
                        try
                        {
                            _tcpClient = new TcpClient("127.0.0.1", 1337);
                            break;
                        }
                        catch (SocketException) when (attempt < ManagementConnectAttempts)
                        {
                            Thread.Sleep(ManagementConnectRetryMilliseconds);
                        }
                    }
                    _reader = new StreamReader(_tcpClient.GetStream());
                    _writer = new StreamWriter(_tcpClient.GetStream());
                    _writer.WriteLine("state on all");
                    _writer.WriteLine("echo on all");
                    _writer.WriteLine("log on all");

                    // Ends when ReadLine returns null because openvpn closed the stream; the
                    // finally block then closes the client.
                    while (_tcpClient.Connected)
                    {
                        var command = _reader.ReadLine();
                        if (command == null)
                        {
                            break;
                        }

                        Logger.Debug(command);

                        // Management interface is ready to receive user name and password...
                        if (command.StartsWith(">PASSWORD"))
                        {
                            // Backslashes in the username are doubled before quoting, because the
                            // management protocol treats them as escapes. OpenVpnService doubles
                            // those in the password before passing it in.
                            _writer.WriteLine("username 'Auth' " + QuoteArgument(username?.Replace("\\", "\\\\")));
                            _writer.WriteLine("password 'Auth' " + QuoteArgument(password));
                            _writer.Flush();
                        }

                        // The >PASSWORD line still goes through ProcessCommand, which ignores it.
                        ProcessCommand(command);
                    }
                }
                catch (SocketException e)
                {
                    Logger.Error(e);
                    OpenVpnState.UpdateState("ERROR", e.Message);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                finally
                {
                    _tcpClient?.Close();
                }
            });
        }

        /// <summary>
        /// Builds one quoted argument for a single command line. CR and LF are removed so the value
        /// cannot end the line, inner quotes become \" and null becomes "". Example: a"b becomes
        /// "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\"", "\\\"");
            return "\"" + escaped + "\"";
        }

        private void ProcessCommand(string command)
        {
            // Real-time messages start with ">" and put their type before the first colon.
            // Splitting into at most two parts keeps later colons in the argument, so ">LOG:x:y"
            // gives type LOG and argument "x:y".
            if (command.StartsWith(">") && command.Contains(":"))
            {
                var split = command.Split(new[] { ":" }, 2, StringSplitOptions.None);
                var commandName = split[0].Substring(1);
                var argument = split[1];

                switch (commandName)
                {
                    // These types are recognised but need no action here.
                    case "PASSWORD":
                    case "HOLD":
                    case "NEED-OK":
                    case "BYTECOUNT":
                    case "PROXY":
                    case "RSA_SIGN":
                        break;
                    case "INFO":
                        break;
                    case "STATE":
                        ProcessState(argument);
                        break;
                    case "LOG":
                        ProcessLogMessage(argument);
                        break;
                    case "FATAL":
                        ProcessFatalMessage(argument);
                        break;
                    default:
                        Logger.Error("MGMT: Got unrecognized command" + command);
                        break;
                }
            }
            else if (command.StartsWith("SUCCESS:"))
            {
                // do nothing
            }
            else if (command.StartsWith("PROTECTFD: "))
            {
            }
            else
            {
                Logger.Debug("MGMT: Got unrecognized line from managment" + command);
            }
        }

        private void ProcessLogMessage(string argument)
        {
            Logger.Debug(argument);
        }

        private void ProcessState(string argument)
        {
            // Split into at most three fields: timestamp, state name and the rest. For
            // "123,CONNECTED,SUCCESS,x" the state is CONNECTED and the description is "SUCCESS,x".
            // With fewer than two commas the indexing throws, and Connect's general catch ends the
            // read loop.
            string[] stateMessage = argument.Split(new[] { "," }, 3, StringSplitOptions.None);
            var newstate = stateMessage[1];
            var description = stateMessage[2];

            OpenVpnState.UpdateState(newstate, description);
        }

        private void ProcessFatalMessage(string argument)
        {
            OpenVpnState.UpdateState("ERROR", argument);
        }

        /// <summary>
        /// Does nothing unless the management socket is connected; otherwise it asks openvpn to
        /// shut down with a SIGTERM signal command.
        /// </summary>
        public void SendSigterm()
        {
            if (_tcpClient == null || !_tcpClient.Connected)
            {
                return;
            }

            _writer.WriteLine("signal SIGTERM");
            _writer.Flush();
        }

        /// <summary>
        /// Sends SIGTERM before closing the streams, since the signal can go out only over the open
        /// socket.
        /// </summary>
        public void Dispose()
        {
            SendSigterm();

            _reader?.Dispose();
            _writer?.Dispose();
            _tcpClient?.Dispose();
        }
    }
}
