/*
 * Monitors telephony lines through the JulMar.Atapi TapiManager and records call, line and
 * do-not-disturb events as comma-separated rows, echoed to the console. Main reads an optional
 * event-file path and a "dnd_on" switch from the arguments, initializes the manager, passes each
 * line found to MonitorTapiLine and routes later lines there through LineAdded, then blocks
 * forever. The call handlers build rows with TapiCallToString and TapiCallToStringLog and append
 * them to two text files, which share one lock. In DND mode each line also negotiates extensions,
 * reads its current status and sends a marshalled subscription request to each of its addresses;
 * OnDeviceSpecificEvent then decodes the resulting notifications.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

using JulMar.Atapi;


namespace CiscoTapi
{
    class Program
    {
        /// <summary>
        /// Sequential layout of two ints gives an 8-byte block, with MsgType at offset 0 and the
        /// flag at offset 4. GetSetStatusMsgsBytes turns it into the raw bytes handed to
        /// TapiAddress.DeviceSpecific. CharSet has no effect because there are no string fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CCiscoLineDevSpecificSetStatusMsgs
        {
            public int MsgType;
            public int DevSpecificStatusMsgsFlag;
        }
        /// <summary>
        /// Compared against Param2 in OnDeviceSpecificEvent after a plain int cast, so a value not
        /// listed here matches neither branch and is ignored.
        /// </summary>
        enum CiscoDoNotDisturbNotification
        {
            DoNotDisturb_STATUS_CHANGED = 0x00000001,
            DoNotDisturb_OPTION_CHANGED = 0x00000002
        }
        /// <summary>
        /// Cast from Param3 when an option change arrives and only printed; an undefined value
        /// prints as its number, because Enum.ToString falls back to the numeric value.
        /// </summary>
        enum CiscoDoNotDisturbOption
        {
            DoNotDisturbOption_NONE = 0x00000000,
            DoNotDisturbOption_RINGEROFF = 0x00000001,
            DoNotDisturbOption_REJECT = 0x00000002
        }
        /// <summary>
        /// Cast from Param3 on a status change; its name becomes the last field of the
        /// DNDStateChanged row.
        /// </summary>
        enum CiscoDoNotDisturbStatus
        {
            DoNotDisturbStatus_UNKNOWN = 0x00000000,
            DoNotDisturbStatus_ENABLED = 0x00000001,
            DoNotDisturbStatus_DISABLED = 0x00000002
        }
        /// <summary>
        /// Goes into MsgType of every subscription request, both the one printed in Main and the
        /// ones sent per address.
        /// </summary>
        private const int SLDST_SET_STATUS_MESSAGES = 4;

        /// <summary>
        /// Marshalled layout: a uint at 0, then 21 UTF-16 characters (42 bytes, the last reserved
        /// for the terminator), padded from 46 to 48 for alignment. doNotDisturbOption therefore
        /// sits at 48 and doNotDisturbStatus at 52, for 56 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct Cisco_LineDevStatus_Ext
        {
            public uint dwSupportedEncoding;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string lpszAlternateScript;
            public uint doNotDisturbOption;
            public uint doNotDisturbStatus;
        }
        /// <summary>
        /// The numeric values 0, 1 and 2 line up with UNKNOWN, ENABLED and DISABLED of
        /// CiscoDoNotDisturbStatus, which is what lets GetCurrentDNDStatus cast the raw status
        /// straight to this enum.
        /// </summary>
        private enum DNDState {Unknown, On, Off}
        /// <summary>
        /// Goes into DevSpecificStatusMsgsFlag of each subscription request.
        /// </summary>
        private static int DEVSPECIFIC_DONOTDISTURB_CHANGED = 0x00000020;

        #region Private Static Fields

        /// <summary>
        /// A relative path, so it resolves against the working directory. Main may replace it with
        /// args[0] before anything is written; WriteToFile appends here.
        /// </summary>
        private static string event_fn_ = "tapi_events.txt";
        /// <summary>
        /// Fixed name for the detailed log written by WriteToFileLog, which also receives the
        /// diagnostic rows from TapiCallToString.
        /// </summary>
        private static string event_fn_log_ = "tapi_events_log.txt";
        /// <summary>
        /// One lock guards both files, so appends from handlers running at the same time never
        /// interleave, and a write to either file waits for the other.
        /// </summary>
        private static object event_filelock_ = new Object();
        /// <summary>
        /// Main assigns a fresh instance before calling Initialize; the lines of that second
        /// instance are the ones monitored.
        /// </summary>
        private static TapiManager tapi_mgr_ = new TapiManager("CiscoTapi");
        /// <summary>
        /// Set true only when args[1] is exactly "dnd_on" (the comparison is case-sensitive);
        /// MonitorTapiLine reads it to choose plain monitoring or the DND path.
        /// </summary>
        private static Boolean dnd_monitoring_ = false;

        #endregion

        #region Private Methods
        /// <summary>
        /// A fixed 24-hour pattern that sorts as text. The ':' follows the current culture's time
        /// separator, while '-' is literal.
        /// </summary>
        private static string TimeToString(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss");
        }
        /// <summary>
        /// The name produced by ToString becomes the first comma-separated field of every row
        /// written to either file.
        /// </summary>
        public enum LineDescriptor
        {
            None, Error, NewCall, CallStateChanged,
            CallInfoChanged, NewLine, MonitorLine, DNDStateChanged, LoginStateChanged, AgentStatusChanged
        }
        /// <summary>
        /// Drops any message that contains "Ringback" anywhere, case-sensitively, including inside
        /// line names. Otherwise the row is written as "Descriptor,timestamp,msg". A null msg
        /// throws at Contains.
        /// </summary>
        private static void WriteEventToFile(LineDescriptor pfx, DateTime time, String msg)
        {
            String SKIP_STR = "Ringback";
            if(msg.Contains(SKIP_STR))
            {
                return;
            }
            WriteToFile(pfx, TimeToString(time) + "," + msg);
        }        
        /// <summary>
        /// The row is echoed to the console outside the lock. The file is then opened in append
        /// mode, created if absent, and closed for each row, so every row is flushed on its own. No
        /// timestamp is added, so Error rows carry none.
        /// </summary>
        private static void WriteToFile( LineDescriptor pfx, String msg)
        {
            String output = pfx.ToString() + "," + msg;

            Console.WriteLine(output);

            lock (event_filelock_)
            {
                using (StreamWriter fs = new StreamWriter(event_fn_, true))
                {
                    fs.WriteLine(output);
                }
            }
        }
        /// <summary>
        /// Same as WriteToFile but aimed at the log file. Callers that want a timestamp prepend it
        /// themselves.
        /// </summary>
        private static void WriteToFileLog(LineDescriptor pfx, String msg)
        {
            String output = pfx.ToString() + "," + msg;

            Console.WriteLine(output);
                
            lock (event_filelock_)
            {
                using (StreamWriter fs = new StreamWriter(event_fn_log_, true))
                {
                    fs.WriteLine(output);
                }
            }

        }
        /// <summary>
        /// args[0] is the event file path and args[1] the DND switch; both are optional. Any
        /// exception escaping setup is reported by its message alone, and Main then returns.
        /// </summary>
        static void Main(string[] args)
        {
            try{   
            {
                // This block prints the marshalled subscription request, its size and the offset
                // of the flag field before setup begins.
                CCiscoLineDevSpecificSetStatusMsgs msg = new CCiscoLineDevSpecificSetStatusMsgs();
                msg.MsgType = SLDST_SET_STATUS_MESSAGES;
                msg.DevSpecificStatusMsgsFlag = DEVSPECIFIC_DONOTDISTURB_CHANGED;
		        Console.WriteLine(ByteArrayToString(GetSetStatusMsgsBytes(msg)));
                // With two sequential ints this prints 8, and the next line prints 4 for the flag
                // offset.
                Console.WriteLine(Marshal.SizeOf(typeof(CCiscoLineDevSpecificSetStatusMsgs)));
                Console.WriteLine(Marshal.OffsetOf(typeof(CCiscoLineDevSpecificSetStatusMsgs),"DevSpecificStatusMsgsFlag"));
            }
            // Assigned before any file write, so every event row goes to the chosen path.
            if (args.Length > 0) { event_fn_ = args[0]; }
            // Any other second argument leaves DND mode off.
            if (args.Length > 1) { dnd_monitoring_ = (args[1] == "dnd_on"); }            

            tapi_mgr_ = new TapiManager("CiscoTapi");
            Console.WriteLine("Tapi Manager created");
            // Initialize returns false when no lines were found, and then nothing is monitored and
            // Main returns. Otherwise the main thread then waits, so events keep arriving until
            // the process is stopped.
            if (tapi_mgr_.Initialize())
            {
                Console.WriteLine("Tapi Manager initialized");
                // The lines present at initialization are monitored here. The LineAdded handler is
                // attached only afterwards, so these lines are not handled a second time through
                // OnNewTapiLine.
                foreach (TapiLine line in tapi_mgr_.Lines)
                {
                    MonitorTapiLine(line);                    
                }
                tapi_mgr_.LineAdded += new EventHandler<LineAddedEventArgs>(OnNewTapiLine);
                Console.WriteLine("Tapi Manager lines monitored");
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                Console.WriteLine("Tapi Manager could not be initialized."
                        + "This implies no lines were found. Closing...");
            }            
            }catch(Exception e)
            {
                // Only the message is printed, not the stack trace or any inner exception.
                Console.WriteLine("Exception encountered on init");
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Each byte becomes two lowercase hex digits and a space, so {4,0,0,0} gives "04 00 00 00
        /// " with a trailing space. An empty array gives an empty string. The capacity is only a
        /// starting hint; the builder grows to fit the spaces.
        /// </summary>
        public static String ByteArrayToString(byte[] ba)
        {   
            StringBuilder hex = new StringBuilder(ba.Length * 2);
                foreach (byte b in ba)
                {
                    hex.AppendFormat("{0:x2} ", b);
                }
            return hex.ToString();
        }
        /// <summary>
        /// Copies the marshalled struct into a managed array through a temporary unmanaged buffer.
        /// With MsgType 4 and flag 0x20 it yields 04 00 00 00 20 00 00 00 on little-endian
        /// hardware. If any call between the allocation and FreeHGlobal throws, the buffer is not
        /// freed.
        /// </summary>
        private static byte[] GetSetStatusMsgsBytes(CCiscoLineDevSpecificSetStatusMsgs msg)
        {
            int attributesSize = Marshal.SizeOf(msg);
            byte[] attributesBuffer = new byte[attributesSize];
            IntPtr intPtrAttributes = Marshal.AllocHGlobal(attributesSize);
            Marshal.StructureToPtr(msg, intPtrAttributes, true);
            Marshal.Copy(intPtrAttributes, attributesBuffer, 0, attributesSize);
            Marshal.FreeHGlobal(intPtrAttributes);
            return attributesBuffer;
        }
        /// <summary>
        /// Generic form of the same copy. GetCurrentDNDStatus uses it to show the 56 bytes that the
        /// parsed Cisco_LineDevStatus_Ext marshals back to, with the string re-encoded as 21 UTF-16
        /// units.
        /// </summary>
        private static byte[] GetObjBytes<T>(T obj)
        {
            int attributesSize = Marshal.SizeOf(obj);
            byte[] attributesBuffer = new byte[attributesSize];
            IntPtr intPtrAttributes = Marshal.AllocHGlobal(attributesSize);
            Marshal.StructureToPtr(obj, intPtrAttributes, true);
            Marshal.Copy(intPtrAttributes, attributesBuffer, 0, attributesSize);            
            Marshal.FreeHGlobal(intPtrAttributes);
            return attributesBuffer;
        }
        /// <summary>
        /// Array.Resize only grows the buffer and gives this method its own copy, so the caller's
        /// array is untouched. Bytes past the 56-byte struct are ignored, and the two DND fields
        /// come from offsets 48 and 52.
        /// </summary>
        private static Cisco_LineDevStatus_Ext ByteArrayToCisco_LineDevStatus_Ext(byte[] bytes, int ext_version)
        {
            // A buffer shorter than the struct, such as the empty one of a line without the
            // extension, is zero padded first. The array is pinned so its address stays fixed
            // while PtrToStructure reads it; the handle is freed right after, and an exception
            // during the read would leave it pinned. ext_version is not used here.
            Array.Resize(ref bytes, Math.Max(bytes.Length, Marshal.SizeOf(typeof(Cisco_LineDevStatus_Ext))));
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Cisco_LineDevStatus_Ext lineDevStatus =
                (Cisco_LineDevStatus_Ext)Marshal.PtrToStructure(
                    handle.AddrOfPinnedObject(), typeof(Cisco_LineDevStatus_Ext));
            handle.Free();
            return lineDevStatus;
        }
        /// <summary>
        /// Failure to negotiate extensions is logged but does not stop the call and phone
        /// monitoring that follows. In DND mode negotiation is attempted again inside
        /// MonitorTapiLineWithDNDEvents.
        /// </summary>
        private static void MonitorTapiLine(TapiLine line)
        {
            try
            {
                // The negotiated version returned here is discarded; only the DND path keeps it.
                // OnDeviceSpecificEvent is registered as the callback for device-specific events.
                line.NegotiateExtensions(0x00080000, 0x00120000, OnDeviceSpecificEvent);
            }
            catch (TapiException e)
            {
                WriteToFile(LineDescriptor.Error, String.Format(
                        "Could not monitor Device specific events for line {0}. {1}"
                        , line.Name, e.Message.Trim()));
            }
            try
            {
                // The handlers are attached before Monitor or the DND path starts monitoring, so
                // events raised as soon as monitoring begins already have a handler.
                line.NewCall += new EventHandler<NewCallEventArgs>(OnNewTapiCall);
                line.CallStateChanged += new EventHandler<JulMar.Atapi.CallStateEventArgs>(OnCallStateChanged);
                line.CallInfoChanged += new EventHandler<CallInfoChangeEventArgs>(OnCallInfoChanged);
                line.Changed += new EventHandler<LineInfoChangeEventArgs>(OnLineChanged);
                if (! dnd_monitoring_)
                {
                    line.Monitor();
                }
                else
                {
                    MonitorTapiLineWithDNDEvents(line);
                }
		        // GetAssociatedPhone is called once per statement. If it returns null, the
		        // NullReferenceException lands in the general catch after the line is already
		        // being monitored, and no MonitorLine row is written.
		        line.GetAssociatedPhone().PhoneButtonPressed += new EventHandler<PhoneButtonPressEventArgs>(PhoneButtonPressed);
                line.GetAssociatedPhone().PhoneStateChanged += new EventHandler<PhoneStateEventArgs>(PhoneStateChanged); 
                line.GetAssociatedPhone().Monitor();
                // Written only after the line and phone monitoring calls all succeeded, and
                // skipped if the line name or id contains "Ringback".
                WriteEventToFile(LineDescriptor.MonitorLine, DateTime.Now, String.Format("{0}, {1}", line.Name, line.Id));
            }
            catch (TapiException e)
            {
                WriteToFile(LineDescriptor.Error, String.Format(
                        "Could not monitor tapi line {0}. {1}" , line.Name, e.Message.Trim()));
            }
            catch (Exception e)
            {
                WriteToFile(LineDescriptor.Error, String.Format(
                        "Could not monitor tapi line {0}. {1}" , line.Name, e.Message.Trim()));
            }
        }
        /// <summary>
        /// negotiatedVersion stays 0 if negotiation fails, which makes GetCurrentDNDStatus return
        /// Unknown. An exception from line.Monitor is not caught here but passes to
        /// MonitorTapiLine's catch blocks, so no address is subscribed.
        /// </summary>
        private static void MonitorTapiLineWithDNDEvents(TapiLine line)
        {
            int negotiatedVersion = 0;
            try
            {
                negotiatedVersion = line.NegotiateExtensions(0x00080000
                        , 0x00120000, OnDeviceSpecificEvent);
            }
            catch (TapiException e)
            {
                WriteToFile(LineDescriptor.Error, String.Format(
                        "Could not monitor Device specific events for line {0}. {1}"
                        , line.Name, e.Message.Trim()));
            }
            line.Monitor();
            // Read after Monitor. The values are printed to the console by GetCurrentDNDStatus.
            DNDState dndState = GetCurrentDNDStatus(line, negotiatedVersion);
            foreach (TapiAddress address in line.Addresses)
            {
                // Each address gets its own try, so a failed subscription is printed and the loop
                // moves on to the next address.
                try
                {
                    CCiscoLineDevSpecificSetStatusMsgs msg = new CCiscoLineDevSpecificSetStatusMsgs();
                    msg.MsgType = SLDST_SET_STATUS_MESSAGES;
                    msg.DevSpecificStatusMsgsFlag = DEVSPECIFIC_DONOTDISTURB_CHANGED;
                    // Sends the same 8-byte request that Main prints.
                    address.DeviceSpecific(GetSetStatusMsgsBytes(msg));
                    Console.WriteLine("DND Event Subscription Succesful for line {0}.", line.Name);
                }
                catch (TapiException e)
                {
                    Console.WriteLine("DND Event Subscription failed for line {0}. {1}",
                            line.Name, e.Message.Trim());
                }
            }
        }
        /// <summary>
        /// The threshold equals the lower bound passed to NegotiateExtensions, so a version of 0
        /// left by a failed negotiation always gives Unknown. Example: status bytes 01 00 00 00 at
        /// offset 52 read as 1 and cast to On; 2 becomes Off.
        /// </summary>
        private static DNDState GetCurrentDNDStatus(TapiLine line, int version)
        {
            Console.Write("LINEDEVSTATUS DeviceSpecficData: ");
            Console.WriteLine(ByteArrayToString(line.Status.DeviceSpecificData));
            // The line's device-specific bytes are read into the extension struct; missing bytes
            // read as zero.
            Cisco_LineDevStatus_Ext ldse = ByteArrayToCisco_LineDevStatus_Ext(line.Status.DeviceSpecificData, version);
            Console.WriteLine("Conversion bytes: {0}", ByteArrayToString(GetObjBytes<Cisco_LineDevStatus_Ext>(ldse)));
            if (version >= 0x00080000)
            {
                Console.WriteLine("Version = {0}, DND Option = {1}, Status = {2} "
		                , version, ldse.doNotDisturbOption, ldse.doNotDisturbStatus);
                if (ldse.doNotDisturbStatus >= 0 && ldse.doNotDisturbStatus <= 3)
                {
                        return (DNDState)ldse.doNotDisturbStatus;
                }
                return DNDState.Unknown;
            }
            return DNDState.Unknown;
        }
        /// <summary>
        /// Every device-specific event is first written to the event file with descriptor None.
        /// Only events whose Param1 equals 26 are then decoded: Param2 picks a status or option
        /// change and Param3 carries the new value.
        /// </summary>
        private static void OnDeviceSpecificEvent(object sender, DeviceSpecificEventArgs e)
        {
            Console.WriteLine("OnDeviceSpecificEvent: {0} {1} {2} {3} {4}"
                    , e.Param1.ToString(), e.Param2.ToString(), e.Param3.ToString()
                    , e.Line.Name, e.Line.Id);
            WriteEventToFile(LineDescriptor.None, DateTime.Now
                    , String.Format("{0} {1} {2} {3} {4}"
		            , e.Param1.ToString(), e.Param2.ToString()
		            , e.Param3.ToString(), e.Line.Name, e.Line.Id));
            try
            {
                // Casting an IntPtr to int throws OverflowException on 64-bit when the value is
                // out of int range. The catch below only prints such exceptions.
                if (e.Param1.ToInt32() == 26)
                {
                    Console.WriteLine("DND EVENT");
                    Console.Write("Line: {0}. ",e.Line.Name);
                    CiscoDoNotDisturbNotification dndNotification
                            = (CiscoDoNotDisturbNotification)(int)e.Param2;
                    if (dndNotification == CiscoDoNotDisturbNotification.DoNotDisturb_STATUS_CHANGED)
                    {
                        // For example, Param3 equal to 2 yields DoNotDisturbStatus_DISABLED,
                        // written as the third field after the line name and id.
                        CiscoDoNotDisturbStatus dndStatus = (CiscoDoNotDisturbStatus)(int)e.Param3;
                        Console.WriteLine("Dnd status changed {0} ", dndStatus.ToString());
                        WriteEventToFile(LineDescriptor.DNDStateChanged, DateTime.Now
                            ,String.Format("{0}, {1}, {2}", e.Line.Name, e.Line.Id, dndStatus.ToString()));
                    }
                    else if (dndNotification == CiscoDoNotDisturbNotification.DoNotDisturb_OPTION_CHANGED)
                    {
                        // Option changes reach the console only; no row is written to a file for
                        // them.
                        CiscoDoNotDisturbOption dndOption = (CiscoDoNotDisturbOption)(int)e.Param3;
                        Console.WriteLine("Dnd option changed {0} ", dndOption.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in OnDeviceSpecificEvent {0}."
                        ,ex.Message);
            }
        }
        /// <summary>
        /// Subscribed in MonitorTapiLine, but line info changes produce no output.
        /// </summary>
        private static void OnLineChanged(object sender, LineInfoChangeEventArgs e)
        {
        }
        /// <summary>
        /// Phone events go to the console only, never to either file.
        /// </summary>
        private static void PhoneStateChanged(object sender, JulMar.Atapi.PhoneStateEventArgs e)
        {
             Console.WriteLine("Phone: {0}, StateChange: {1}"
                    , e.Phone, e.Change);
        }

        private static void PhoneButtonPressed(object sender, JulMar.Atapi.PhoneButtonPressEventArgs e)
        {
             Console.WriteLine("Phone: {0}, Button: {1}, ButtonState: {2}"
                    , e.Phone, e.Button, e.State);
        }
        #endregion

        #region Private Event Handlers

        /// <summary>
        /// MonitorTapiLine writes its MonitorLine row first, so for a new line that row comes
        /// before this NewLine row.
        /// </summary>
        private static void OnNewTapiLine(object sender, LineAddedEventArgs e)
        {
            MonitorTapiLine(e.Line);
            WriteEventToFile(LineDescriptor.NewLine, DateTime.Now, String.Format("{0}, {1}", e.Line.Name, e.Line.Id));
        }

        /// <summary>
        /// TapiCallToString writes its diagnostic rows to the log before the event row is written.
        /// DateTime.Now is read separately for the two rows, so their timestamps can differ
        /// slightly.
        /// </summary>
        private static void OnCallInfoChanged(object sender, CallInfoChangeEventArgs e)
        {
            String callInfo = TapiCallToString(e.Call) + "," + e.Change;
            WriteEventToFile(LineDescriptor.CallInfoChanged, DateTime.Now, callInfo);
            String callInfoLog = TimeToString(DateTime.Now) + " " + TapiCallToStringLog(e.Call) + "," + e.Change;
            WriteToFileLog(LineDescriptor.CallInfoChanged, callInfoLog);
        }
        /// <summary>
        /// Row layout: the call fields, then the old state, the new state and the media modes. For
        /// Connected or Disconnected the mode is appended when the args have the matching subtype.
        /// Unlike the other log rows, no timestamp is prepended to the log version here.
        /// </summary>
        private static void OnCallStateChanged(object sender, CallStateEventArgs e)
        {
            string printFormat = "{0},{1},{2},{3}";
            String oneStateLine = String.Format(printFormat, TapiCallToString(e.Call), e.OldCallState, e.CallState, e.MediaModes);
            String oneStateLineLog = String.Format(printFormat, TapiCallToStringLog(e.Call), e.OldCallState, e.CallState, e.MediaModes);
            if (e.CallState == CallState.Connected)
            {
                // 'as' yields null when the args are not the connected subtype, and the row then
                // ends without a mode field.
                var connected = e as ConnectedCallStateEventArgs;
                if (connected != null)
                {
                    oneStateLine += (String.Format(",{0}", connected.Mode));
                    oneStateLineLog += (String.Format(",{0}", connected.Mode));
                }
            }
            else if (e.CallState == CallState.Disconnected)
            {
                var disconnected = e as DisconnectedCallStateEventArgs;
                if (disconnected != null)
                {                    
                    oneStateLine += (String.Format(",{0}", disconnected.Mode));
                    oneStateLineLog += (String.Format(",{0}", disconnected.Mode));
                }
            }
            WriteEventToFile(LineDescriptor.CallStateChanged, DateTime.Now, oneStateLine);
            WriteToFileLog(LineDescriptor.CallStateChanged, oneStateLineLog);
        }

        /// <summary>
        /// Pack = 1 with all-int fields lays the struct out as 66 consecutive 4-byte fields, 264
        /// bytes; a shorter buffer is zero padded to that length before it is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct Cucm_LineCallInfo_DevSpecific
        {
            int TapiCallerPartyUnicodeNameOffset;
            int TapiCallerPartyUnicodeNameSize;
            int TapiCallerPartyNameUnicodeLocale;
            int TapiCalledPartyUnicodeNameOffset;
            int TapiCalledPartyUnicodeNameSize;
            int TapiCalledPartyNameUnicodeLocale;
            int TapiConnectedPartyUnicodeNameOffset;
            int TapiConnectedPartyUnicodeNameSize;
            int TapiConnectedPartyNameUnicodeLocale;
            int TapiRedirectionPartyUnicodeNameOffset;
            int TapiRedirectionPartyUnicodeNameSize;
            int TapiRedirectionPartyNameUnicodeLocale;
            int TapiRedirectingPartyUnicodeNameOffset;
            int TapiRedirectingPartyUnicodeNameSize;
            int TapiRedirectingPartyNameUnicodeLocale;
            int SRTPKeyInfoStructureOffset;
            int SRTPKeyInfoStructureSize;
            int SRTPKeyInfoStructureElementCount;
            int SRTPKeyInfoStructureElementFixedSize;
            int DSCPInformationOffset;
            int DSCPInformationSize;
            int DSCPInformationElementCount;
            int DSCPInformationElementFixedSize;
            int CallPartitionInfoOffset;
            int CallPartitionInfoSize;
            int CallPartitionInfoElementCount;
            int CallPartitionInfoElementFixedSize;
            int ExtendedCallInfoOffset;
            int ExtendedCallInfoSize;
            int ExtendedCallInfoElementCount;
            int ExtendedCallInfoElementSize;
            int CallSecurityStatusOffset;
            int CallSecurityStatusSize;
            int CallSecurityStatusElementCount;
            int CallSecurityStatusElementFixedSize;
            int CCMCallIDInfoOffset;
            int CCMCallIDInfoSize;
            int CCMCallIDInfoElementCount;
            int CCMCallIDInfoElementFixedSize;
            int CallAttrtibuteInfoOffset;
            int CallAttrtibuteInfoSize;
            int CallAttrtibuteInfoElementCount;
            int CallAttrtibuteInfoElementFixedSize;
            int TSPIntercomSideInfo;
            int CallingPartyIpAddr;
            int CPNInfoOffset;
            int CPNInfoSize;
            int CPNInfoElementCount;
            int CPNInfoElementFixedSize;
            int IPv6InfoOffset;
            int IPv6InfoSize;
            int IPv6InfoElementCount;
            int IPv6InfoElementFixedSize;
            int FarEndIPAddressingMode;
            int CallAttributeBitMask;
            int UniqueCallRefIDInfoOffset;
            int UniqueCallRefIDInfoSize;
            int UniqueCallRefIDInfoElementCount;
            int UniqueCallRefIDElementFixedSize;
            int HuntPilotInfoOffset;
            int HuntPilotInfoSize;
            int HuntPilotInfoCount;
            int HuntPilotInfoElementFixedSize;
            int GlobalCallID;
            int CallManagerID;
        }
        /// <summary>
        /// The buffer is grown to at least the struct size and read in field order at 4-byte steps,
        /// so the caller-name offset is at 0, its size at 4 and its locale at 8. tapiVersion is not
        /// used.
        /// </summary>
        private static Cucm_LineCallInfo_DevSpecific ByteArrayToCucm_LineCallInfo_DevSpecific(byte[] bytes, TapiVersion tapiVersion)
        {
            Array.Resize(ref bytes, Math.Max(bytes.Length, Marshal.SizeOf(typeof(Cucm_LineCallInfo_DevSpecific))));
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Cucm_LineCallInfo_DevSpecific lineCallInfo =
                (Cucm_LineCallInfo_DevSpecific)Marshal.PtrToStructure(
                    handle.AddrOfPinnedObject(), typeof(Cucm_LineCallInfo_DevSpecific));
            handle.Free();
            return lineCallInfo;
        }
        /// <summary>
        /// Storing the id in Tag keys every later row for this call to the id seen at creation. Tag
        /// holds a boxed int, which both formatters unbox.
        /// </summary>
        private static void OnNewTapiCall(object sender, NewCallEventArgs e)
        {
            e.Call.Tag = e.Call.Id;
            String newCallInfo = TapiCallToString(e.Call) + "," + e.Privilege;
            WriteEventToFile(LineDescriptor.NewCall, DateTime.Now, newCallInfo);
            String newCallInfoLog = TimeToString(DateTime.Now) + " " + TapiCallToStringLog(e.Call) + "," + e.Privilege;            
            WriteToFileLog(LineDescriptor.NewCall, newCallInfoLog);
        }
        #endregion
        /// <summary>
        /// Builds an 8-field row whose sixth field is CalledId, or RedirectionId when that is
        /// non-empty and differs from CalledId. For example, CalledId "2001" with RedirectionId
        /// "3005" gives 3005. Each call also appends two or three diagnostic rows to the log file.
        /// </summary>
        private static String TapiCallToString(TapiCall call)
        {
            int orig_day = DateTime.Today.Day;
            int orig_month = DateTime.Today.Month;
            int orig_year = DateTime.Today.Year;
            // Calls first seen through some event other than NewCall have no Tag yet, so their
            // current Id is used instead.
            int orig_id = (call.Tag == null) ? call.Id : (int)call.Tag;
            // Month and day are zero padded, so 2024-03-05 with call id 42 gives "2024030542".
            // The date is taken when the line is written, not when the call began, so a call
            // spanning midnight changes key.
            String normalizedCallerId = String.Format("{0}{1}{2}{3}"
                , orig_year.ToString(), orig_month.ToString("00")
                , orig_day.ToString("00"), orig_id.ToString());
            //Use report timestamp CallerId CalledId TrunkId
             String strCallerFormat = String.Format("{0},{1},{2},{3},{4},{5},{6},{7}",
                    normalizedCallerId,
                    call.CallState,
                    call.CallOrigin,
                    call.CallReason,
                    call.CallerId,
                    call.CalledId,
                    call.TrunkId,
                    call.Line.Name);
            // Differs from strCallerFormat only in the sixth field.
            String strRedIdFormat = String.Format("{0},{1},{2},{3},{4},{5},{6},{7}",
                    normalizedCallerId,
                    call.CallState,
                    call.CallOrigin,
                    call.CallReason,
                    call.CallerId,
                    call.RedirectionId,
                    call.TrunkId,
                    call.Line.Name);
             if(call.RedirectionId != "")
             {
                 WriteToFileLog(LineDescriptor.None, "RedirectionId not null");
                 if(call.RedirectionId != call.CalledId)
                 {
                     WriteToFileLog(LineDescriptor.None, "RedirectionId: "
                             +    call.RedirectionId + " not equeal calledId: " + call.CalledId);

                     WriteToFileLog(LineDescriptor.None, "strRedIdFormat: " + strRedIdFormat);
                     return strRedIdFormat;
                 }
                 else
                 {
                     WriteToFileLog(LineDescriptor.None, "RedirectionId: "
                             +    call.RedirectionId + " equeal calledId: " + call.CalledId);

                     WriteToFileLog(LineDescriptor.None, "strCallerFormat: " + strCallerFormat);
                     return strCallerFormat;
                 }
             }
             else
             {
                 WriteToFileLog(LineDescriptor.None, "RedirectionId is null");
                 WriteToFileLog(LineDescriptor.None, "strCallerFormat: " + strCallerFormat);
                 return strCallerFormat;
             }

        }
        /// <summary>
        /// Builds a 30-field row with the same date-plus-id key, with no branching and no
        /// diagnostic writes. Values are inserted unescaped, so a name that contains a comma adds a
        /// column for anyone parsing the log.
        /// </summary>
        private static String TapiCallToStringLog(TapiCall call)
        {
            int orig_day = DateTime.Today.Day;
            int orig_month = DateTime.Today.Month;
            int orig_year = DateTime.Today.Year;
            int orig_id = (call.Tag == null) ? call.Id : (int)call.Tag;
            String normalizedCallerId = String.Format("{0}{1}{2}{3}"
                , orig_year.ToString(), orig_month.ToString("00")
                , orig_day.ToString("00"), orig_id.ToString());
            String strFormat = String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15}"+
                    ",{16},{17},{18},{19},{20},{21},{22},{23},{24},{25},{26},{27},{28},{29}",
                    normalizedCallerId,
                    call.CallState,
                    call.CallOrigin,
                    call.CallReason,
                    call.CallerId,
                    call.CalledId,
                    call.TrunkId,
                    call.Line.Name,
                    call.Address,
                    call.AppSpecificData,
                    call.BearerMode,
                    call.CallData,
                    call.CalledName,
                    call.CallerName,
                    call.CallHandle,
                    call.ConnectedId,
                    call.ConnectedName,
                    call.DataRate,
                    call.DeviceSpecificData,
                    call.DigitDuration,
                    call.Features,
                    call.LastEventTime,
                    call.Line,
                    call.RedirectingId,
                    call.RedirectingName,
                    call.RedirectionId,
                    call.RedirectionName,
                    call.RelatedId,
                    call.Tag,
                    call.UserUserInfo);
            return strFormat;
        }
    }
}
