/*
 * Serves one page's WebSocket connection. Each text message is parsed as JSON, its "cmd" is
 * checked against a fixed list of names, and the name is resolved by reflection to a ReaderFunc
 * method, its Async form, or a static LocalStorage method. The method is invoked with arguments
 * taken from "data" by parameter name. ReaderFunc's retCode is reset before each call and read
 * afterwards, and the methods report their status through it. OnMessage replies on the same
 * connection only once the command, including any awaited card wait, has finished. Closing the
 * connection cancels the token handed to waiting commands.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace VelveNix
{
    /// <summary>
    /// One browser page's connection, with its own ReaderFunc. Each text message is one command,
    /// {"cmd": "name", "data": {arguments}}, answered with {"cmd": "name", "ret": code, "data": result}.
    /// An argument's key is the ReaderFunc parameter's name without its leading '_' (remark_utf8 is
    /// "remark").
    /// </summary>
    public class ForBrowserWssBehavior : WebSocketBehavior
    {
        /// <summary>
        /// The commands a page may give: ReaderFunc's methods (WaitCardInsert and WaitCardEject run
        /// the Async forms) and LocalStorage.CheckUIID.
        /// </summary>
        private static readonly string[] Commands =
        {
            "GetVersion", "SetEasyMode", "SetViewState", "SetConfirmReader", "SetDisConnectCardOnLeave",
            "ConnectReader", "DisConnectReader", "ListReaders", "SetReaderName", "GetReaderName",
            "CheckCardInsert", "WaitCardInsert", "WaitCardEject",
            "ConnectCard", "DisConnectCard", "SetCardHandle", "GetCardHandle", "ReleaseCard", "ValidFiscCard",
            "FiscListAccounts", "FiscListAccountsIn", "GetIssueNo", "ReadBinary", "ChangePassword",
            "GetOTP", "GetOTPByPin", "FiscCardInquiry", "FiscCardTax", "FiscCardTax2",
            "FiscCardTransfer", "FiscCardTransfer2", "FiscCardPayCHT", "FiscCardPayCHT2", "CheckUIID"
        };

        /// <summary>
        /// One instance per connection, so the reader and card state set by one page stays inside
        /// that connection.
        /// </summary>
        private ReaderFunc readerFunc;
        // Cancelled when the page closes the connection, which ends a card wait.
        private CancellationTokenSource closedSource = new CancellationTokenSource();

        public ForBrowserWssBehavior()
        {
            readerFunc = new ReaderFunc(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Every message gets exactly one reply, error results included.
            Send(RunCommand(e.Data));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Global.Logger.Info("Page closed the connection, code {0}", e.Code);
            // Cancelling first lets a card wait that holds this token end before the card and the
            // reader state are torn down.
            closedSource.Cancel();
            // Disconnects only when readerFunc's flag is set.
            if (readerFunc.isDisConnectCardOnLeave)
                readerFunc.DisConnectCard();
            readerFunc.NotifyConnectClosed();
        }

        private string RunCommand(string message)
        {
            // Stays null when "cmd" is missing or is not a string, so the reply then carries
            // "cmd": null.
            string cmd = null;
            int ret;
            object result = null;
            try
            {
                // Text that is not valid JSON, or JSON that is not an object (such as an array),
                // is answered with an input format error.
                JsonData json = MiscHelper.IsValidJsonString(message) ? JsonMapper.ToObject(message) : null;
                if (json == null || !json.IsObject)
                    ret = Results.CMD_ERR_InputFormatError;
                else
                {
                    if (json.Keys.Contains("cmd") && json["cmd"] != null && json["cmd"].IsString)
                        cmd = (string)json["cmd"];

                    MethodInfo method = null;
                    // Only listed names are resolved, so other public members, such as
                    // NotifyConnectClosed, cannot be reached. The exact name is tried first, then
                    // name plus "Async" (WaitCardInsert finds WaitCardInsertAsync), and last
                    // LocalStorage (CheckUIID). A null cmd matches no entry.
                    if (Commands.Contains(cmd))
                        method = typeof(ReaderFunc).GetMethod(cmd) ?? typeof(ReaderFunc).GetMethod(cmd + "Async") ?? typeof(LocalStorage).GetMethod(cmd);

                    object[] args = null;
                    if (method != null)
                        args = Arguments(method, json.Keys.Contains("data") ? json["data"] : null);

                    // An unknown command is reported before any argument problem.
                    if (method == null)
                        ret = Results.CMD_ERR_UnknowCommand;
                    else if (args == null)
                        ret = Results.CMD_ERR_ParametersError;
                    else
                    {
                        // Reset so that a code left over from an earlier command on this
                        // connection is not reported.
                        readerFunc.retCode = (int)eRetCode.SUCCESS;
                        // Static LocalStorage methods are invoked without an instance, and
                        // ReaderFunc methods on this connection's instance.
                        result = method.Invoke(method.IsStatic ? null : readerFunc, args);
                        // Async commands return Task<int>; the thread blocks until the task ends,
                        // and the int becomes the reply's data.
                        if (result is Task<int> wait)
                            result = wait.GetAwaiter().GetResult();
                        // The reply's ret comes from retCode, not from the method's return value.
                        ret = readerFunc.retCode;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the invoked method arrive wrapped in
                // TargetInvocationException, so the inner exception is logged.
                Global.Logger.Error("Command {0} failed: {1}", cmd, (ex is TargetInvocationException) ? ex.InnerException.ToString() : ex.ToString());
                ret = Results.CMD_ERR_SystemError;
                result = null;
            }
            Global.Logger.Debug("Command {0}, ret = {1}", cmd, ret);

            // For example, {"cmd":"GetVersion","ret":0,"data":...}; on a system error, data is
            // null.
            return JsonMapper.ToJson(new Dictionary<string, object> { { "cmd", cmd }, { "ret", ret }, { "data", result } });
        }

        /// <summary>
        /// The method's arguments taken from data, or null when one is missing or of another type.
        /// </summary>
        private object[] Arguments(MethodInfo method, JsonData data)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                // A CancellationToken parameter is filled from this connection's close token and
                // never read from data.
                if (type == typeof(CancellationToken))
                {
                    args[i] = closedSource.Token;
                    continue;
                }

                // The key is the parameter name without its leading underscores, so "_x" is looked
                // up as "x". The one exception is remark_utf8, which is read from "remark".
                string key = (parameters[i].Name == "remark_utf8") ? "remark" : parameters[i].Name.TrimStart('_');
                JsonData value = (data != null && data.IsObject && data.Keys.Contains(key)) ? data[key] : null;
                // A single missing argument makes the whole call a parameters error.
                if (value == null)
                    return null;

                // Only the exact JSON kind is accepted: the string "5" is rejected for an int
                // parameter.
                if (type == typeof(string) && value.IsString)
                    args[i] = (string)value;
                else if (type == typeof(bool) && value.IsBoolean)
                    args[i] = (bool)value;
                else if ((type == typeof(byte) || type == typeof(int) || type == typeof(long)) && (value.IsInt || value.IsLong))
                {
                    try
                    {
                        // The JSON number is read as a long, then narrowed. For example, 300 for a
                        // byte parameter overflows and the call is rejected.
                        args[i] = Convert.ChangeType((long)value, type);
                    }
                    catch (OverflowException)
                    {
                        return null;
                    }
                }
                else
                    return null;
            }
            // Any other parameter type, or a value of any other JSON kind, has already returned
            // null above.
            return args;
        }
    }
}
