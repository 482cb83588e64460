// Stand-in for JulMar's ATAPI library and for the TAPI phone system behind it, for running
// CiscoTapi on a machine without TAPI; it is neither. It holds only what CiscoTapi uses.
//
// The phone system's side is a text script named by the environment variable TAPI_SCRIPT, one
// row one happening, fields separated by '|'; blank rows and rows starting with '#' are skipped:
//   line|<line id>|<name>|<DND status>|<DND option>[|<extension version>]   a line present at start
//   addline|<line id>|<name>|<DND status>|<DND option>[|<extension version>]   a line added later
//   call|<line id>|<call id>|<origin>|<caller>|<called>[|<redirection>]   a new call (NewCall)
//   state|<call id>|<state>[|<mode>]                      a call state change (CallStateChanged)
//   info|<call id>|<what changed>                         a call info change (CallInfoChanged)
//   dnd|<line id>|status|<value>  or  dnd|<line id>|option|<value>   a DND change on a line
//   button|<line id>|<button>|<state>                     a button pressed on the line's phone
//   phonestate|<line id>|<change>                         a state change of the line's phone
// DND status: 0 unknown, 1 enabled, 2 disabled; DND option: 0 none, 1 ringer off, 2 reject. The
// extension version, in hex, is the one device-specific version the line supports (default
// 00090000; 0 for none). Initialize reads the lines; a background thread then plays the other
// rows in order, each once its line (or phone) is monitored, drops a row whose line is not
// monitored within a while, and prints "TAPI script played out." at the end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace JulMar.Atapi
{
    public enum CallState
    {
        Unknown, Idle, Offering, Accepted, Dialtone, Dialing, Ringback, Busy, SpecialInfo, Connected,
        Proceeding, OnHold, Conferenced, OnHoldPendingConference, OnHoldPendingTransfer, Disconnected
    }

    /// <summary>
    /// Only named as a parameter type by CiscoTapi.
    /// </summary>
    public enum TapiVersion
    {
    }

    public class TapiException : Exception
    {
        public TapiException(string message) : base(message)
        {
        }
    }

    public class TapiManager
    {
        private const int WaitMs = 5000;
        private const int PauseMs = 200;

        private TapiLine[] lines = new TapiLine[0];
        private readonly Dictionary<int, TapiCall> calls = new Dictionary<int, TapiCall>();

        public TapiManager(string appName)
        {
        }

        public TapiLine[] Lines => lines;

        public event EventHandler<LineAddedEventArgs> LineAdded;

        /// <summary>
        /// Reads the lines of the script and starts playing its other rows; false when there is
        /// no line, as TAPI with no lines.
        /// </summary>
        public bool Initialize()
        {
            string script = Environment.GetEnvironmentVariable("TAPI_SCRIPT");
            if (string.IsNullOrEmpty(script))
            {
                return false;
            }
            List<string[]> rows = File.ReadAllLines(script)
                .Where(row => row.Trim().Length > 0 && !row.TrimStart().StartsWith("#"))
                .Select(row => row.Split('|').Select(field => field.Trim()).ToArray())
                .ToList();
            lines = rows.Where(row => row[0] == "line").Select(NewLine).ToArray();
            if (lines.Length == 0)
            {
                return false;
            }
            new Thread(() => Play(rows.Where(row => row[0] != "line"))) { IsBackground = true }.Start();
            return true;
        }

        private static TapiLine NewLine(string[] row)
        {
            int extensionVersion = row.Length > 5 ? Convert.ToInt32(row[5], 16) : 0x00090000;
            return new TapiLine(int.Parse(row[1]), row[2], uint.Parse(row[3]), uint.Parse(row[4]), extensionVersion);
        }

        private void Play(IEnumerable<string[]> rows)
        {
            foreach (string[] row in rows)
            {
                if (row[0] == "addline")
                {
                    if (WaitUntil(() => LineAdded != null))
                    {
                        TapiLine line = NewLine(row);
                        lines = lines.Append(line).ToArray();
                        LineAdded(this, new LineAddedEventArgs(line));
                    }
                    continue;
                }
                TapiCall call = null;
                TapiLine target;
                if (row[0] == "state" || row[0] == "info")
                {
                    calls.TryGetValue(int.Parse(row[1]), out call);
                    target = call?.Line;
                }
                else
                {
                    target = lines.FirstOrDefault(line => line.Id == int.Parse(row[1]));
                }
                bool isPhoneRow = row[0] == "button" || row[0] == "phonestate";
                if (target == null || !WaitUntil(() => isPhoneRow ? target.Phone.IsMonitored : target.IsMonitored))
                {
                    continue;
                }
                switch (row[0])
                {
                    case "call":
                        call = new TapiCall(int.Parse(row[2]), target, row[3], row[4], row[5], row.Length > 6 ? row[6] : "");
                        calls[call.Id] = call;
                        target.RaiseNewCall(new NewCallEventArgs(call));
                        break;
                    case "state":
                        CallState old = call.CallState;
                        call.Touch();
                        call.CallState = Enum.Parse<CallState>(row[2]);
                        string mode = row.Length > 3 ? row[3] : "";
                        target.RaiseCallStateChanged(call.CallState == CallState.Connected
                            ? new ConnectedCallStateEventArgs(call, old, mode)
                            : call.CallState == CallState.Disconnected
                            ? new DisconnectedCallStateEventArgs(call, old, mode)
                            : new CallStateEventArgs(call, old));
                        break;
                    case "info":
                        call.Touch();
                        target.RaiseCallInfoChanged(new CallInfoChangeEventArgs(call, row[2]));
                        break;
                    case "dnd":
                        target.ChangeDnd(row[2] == "status", uint.Parse(row[3]));
                        break;
                    case "button":
                        target.Phone.RaiseButtonPressed(row[2], row[3]);
                        break;
                    case "phonestate":
                        target.Phone.RaiseStateChanged(row[2]);
                        break;
                }
            }
            Console.WriteLine("TAPI script played out.");
        }

        /// <summary>
        /// Waits a while for the condition, then one happening's pause; tells whether it held.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition)
        {
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited >= WaitMs)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            Thread.Sleep(PauseMs);
            return true;
        }
    }

    public class TapiLine
    {
        private const int DndMessage = 26;
        private const int DndChangedFlag = 0x20;

        private EventHandler<DeviceSpecificEventArgs> deviceSpecificHandler;
        private uint dndStatus;
        private uint dndOption;
        /// <summary>
        /// The one device-specific extension version that the line supports, 0 for none.
        /// </summary>
        private readonly int extensionVersion;
        private volatile int negotiatedVersion;

        internal TapiLine(int id, string name, uint dndStatus, uint dndOption, int extensionVersion)
        {
            this.extensionVersion = extensionVersion;
            Id = id;
            Name = name;
            this.dndStatus = dndStatus;
            this.dndOption = dndOption;
            Addresses = new[] { new TapiAddress(name) };
            Phone = new TapiPhone(name);
        }

        public int Id { get; }
        public string Name { get; }
        public TapiAddress[] Addresses { get; }
        internal TapiPhone Phone { get; }
        internal volatile bool IsMonitored;

        public event EventHandler<NewCallEventArgs> NewCall;
        public event EventHandler<CallStateEventArgs> CallStateChanged;
        public event EventHandler<CallInfoChangeEventArgs> CallInfoChanged;
        /// <summary>
        /// This phone system reports no line information changes.
        /// </summary>
        public event EventHandler<LineInfoChangeEventArgs> Changed { add { } remove { } }

        /// <summary>
        /// The line's status; its device-specific part is empty until an extension version is
        /// negotiated, then laid out as the LINEDEVSTATUS extension: supported encoding, 21 UTF-16
        /// characters of alternate script, then the DND option and status at offsets 48 and 52.
        /// </summary>
        public LineStatus Status
        {
            get
            {
                if (negotiatedVersion == 0)
                {
                    return new LineStatus(new byte[0]);
                }
                byte[] data = new byte[56];
                BitConverter.GetBytes(dndOption).CopyTo(data, 48);
                BitConverter.GetBytes(dndStatus).CopyTo(data, 52);
                return new LineStatus(data);
            }
        }

        public int NegotiateExtensions(int lowVersion, int highVersion, EventHandler<DeviceSpecificEventArgs> handler)
        {
            if (extensionVersion < lowVersion || extensionVersion > highVersion)
            {
                throw new TapiException("Incompatible extension version.");
            }
            deviceSpecificHandler = handler;
            negotiatedVersion = extensionVersion;
            return extensionVersion;
        }

        public void Monitor()
        {
            IsMonitored = true;
        }

        public TapiPhone GetAssociatedPhone()
        {
            return Phone;
        }

        internal void RaiseNewCall(NewCallEventArgs e) => NewCall?.Invoke(this, e);
        internal void RaiseCallStateChanged(CallStateEventArgs e) => CallStateChanged?.Invoke(this, e);
        internal void RaiseCallInfoChanged(CallInfoChangeEventArgs e) => CallInfoChanged?.Invoke(this, e);

        /// <summary>
        /// Sets the DND status or option; where the address asked for DND change messages, the
        /// negotiated handler hears of it.
        /// </summary>
        internal void ChangeDnd(bool status, uint value)
        {
            if (status)
            {
                dndStatus = value;
            }
            else
            {
                dndOption = value;
            }
            if ((Addresses[0].StatusMessages & DndChangedFlag) != 0)
            {
                deviceSpecificHandler?.Invoke(this, new DeviceSpecificEventArgs(this, DndMessage, status ? 1 : 2, (int)value));
            }
        }

        public override string ToString() => Name;
    }

    public class LineStatus
    {
        internal LineStatus(byte[] deviceSpecificData)
        {
            DeviceSpecificData = deviceSpecificData;
        }

        public byte[] DeviceSpecificData { get; }
    }

    public class TapiAddress
    {
        private const int SetStatusMessages = 4;
        private readonly string name;

        internal TapiAddress(string name)
        {
            this.name = name;
        }

        internal volatile int StatusMessages;

        /// <summary>
        /// Takes the set-status-messages request: a 4-byte message type 4, then the 4-byte flags.
        /// </summary>
        public void DeviceSpecific(byte[] data)
        {
            if (data.Length < 8 || BitConverter.ToInt32(data, 0) != SetStatusMessages)
            {
                throw new TapiException("Operation unavailable.");
            }
            StatusMessages = BitConverter.ToInt32(data, 4);
        }

        public override string ToString() => name;
    }

    public class TapiPhone
    {
        private readonly string name;

        internal TapiPhone(string name)
        {
            this.name = name;
        }

        internal volatile bool IsMonitored;

        public event EventHandler<PhoneButtonPressEventArgs> PhoneButtonPressed;
        public event EventHandler<PhoneStateEventArgs> PhoneStateChanged;

        public void Monitor()
        {
            IsMonitored = true;
        }

        internal void RaiseButtonPressed(string button, string state) => PhoneButtonPressed?.Invoke(this, new PhoneButtonPressEventArgs(this, button, state));
        internal void RaiseStateChanged(string change) => PhoneStateChanged?.Invoke(this, new PhoneStateEventArgs(this, change));

        public override string ToString() => name;
    }

    /// <summary>
    /// A call as the phone system reported it; text it did not give is an empty string.
    /// </summary>
    public class TapiCall
    {
        internal TapiCall(int id, TapiLine line, string origin, string callerId, string calledId, string redirectionId)
        {
            Id = id;
            Line = line;
            Address = line.Addresses[0];
            CallHandle = new IntPtr(id);
            CallOrigin = origin;
            CallerId = callerId;
            CalledId = calledId;
            RedirectionId = redirectionId;
            Touch();
        }

        internal void Touch() => LastEventTime = DateTime.Now;

        public int Id { get; }
        public object Tag { get; set; }
        public CallState CallState { get; internal set; }
        public string CallOrigin { get; }
        public string CallReason { get; } = "";
        public string CallerId { get; }
        public string CalledId { get; }
        public string TrunkId { get; } = "";
        public TapiLine Line { get; }
        public TapiAddress Address { get; }
        public int AppSpecificData { get; }
        public string BearerMode { get; } = "";
        public byte[] CallData { get; } = new byte[0];
        public string CalledName { get; } = "";
        public string CallerName { get; } = "";
        public IntPtr CallHandle { get; }
        public string ConnectedId { get; } = "";
        public string ConnectedName { get; } = "";
        public int DataRate { get; }
        public byte[] DeviceSpecificData { get; } = new byte[0];
        public int DigitDuration { get; }
        public string Features { get; } = "";
        public DateTime LastEventTime { get; private set; }
        public string RedirectingId { get; } = "";
        public string RedirectingName { get; } = "";
        public string RedirectionId { get; }
        public string RedirectionName { get; } = "";
        public int RelatedId { get; }
        public string UserUserInfo { get; } = "";
    }

    public class LineAddedEventArgs : EventArgs
    {
        internal LineAddedEventArgs(TapiLine line)
        {
            Line = line;
        }

        public TapiLine Line { get; }
    }

    public class NewCallEventArgs : EventArgs
    {
        internal NewCallEventArgs(TapiCall call)
        {
            Call = call;
        }

        public TapiCall Call { get; }

        /// <summary>
        /// Lines are opened to monitor, so that is the privilege on every call.
        /// </summary>
        public string Privilege => "Monitor";
    }

    public class CallStateEventArgs : EventArgs
    {
        internal CallStateEventArgs(TapiCall call, CallState oldCallState)
        {
            Call = call;
            OldCallState = oldCallState;
            CallState = call.CallState;
        }

        public TapiCall Call { get; }
        public CallState OldCallState { get; }
        public CallState CallState { get; }
        public string MediaModes { get; } = "";
    }

    public class ConnectedCallStateEventArgs : CallStateEventArgs
    {
        internal ConnectedCallStateEventArgs(TapiCall call, CallState oldCallState, string mode) : base(call, oldCallState)
        {
            Mode = mode;
        }

        public string Mode { get; }
    }

    public class DisconnectedCallStateEventArgs : CallStateEventArgs
    {
        internal DisconnectedCallStateEventArgs(TapiCall call, CallState oldCallState, string mode) : base(call, oldCallState)
        {
            Mode = mode;
        }

        public string Mode { get; }
    }

    public class CallInfoChangeEventArgs : EventArgs
    {
        internal CallInfoChangeEventArgs(TapiCall call, string change)
        {
            Call = call;
            Change = change;
        }

        public TapiCall Call { get; }
        public string Change { get; }
    }

    public class LineInfoChangeEventArgs : EventArgs
    {
    }

    public class DeviceSpecificEventArgs : EventArgs
    {
        internal DeviceSpecificEventArgs(TapiLine line, int param1, int param2, int param3)
        {
            Line = line;
            Param1 = new IntPtr(param1);
            Param2 = new IntPtr(param2);
            Param3 = new IntPtr(param3);
        }

        public TapiLine Line { get; }
        public IntPtr Param1 { get; }
        public IntPtr Param2 { get; }
        public IntPtr Param3 { get; }
    }

    public class PhoneStateEventArgs : EventArgs
    {
        internal PhoneStateEventArgs(TapiPhone phone, string change)
        {
            Phone = phone;
            Change = change;
        }

        public TapiPhone Phone { get; }
        public string Change { get; }
    }

    public class PhoneButtonPressEventArgs : EventArgs
    {
        internal PhoneButtonPressEventArgs(TapiPhone phone, string button, string state)
        {
            Phone = phone;
            Button = button;
            State = state;
        }

        public TapiPhone Phone { get; }
        public string Button { get; }
        public string State { get; }
    }
}
