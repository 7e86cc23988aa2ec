/*
 * Runs a loopback TCP server that lets one local client drive a device through a COM object, using
 * a line-based text protocol. Main creates the device object and passes it to StartServer.
 * StartServer accepts a single connection and runs a handshake in which every protocol element is
 * sent and must be echoed back. It then connects the device and loops over incoming commands. Each
 * command is a line of hex fields split on ";", and its first field selects a GPIO, I2C, LED or
 * version handler that calls the device and replies with the command id, a status byte and any
 * data. Device status codes pass through vConvertToProtocolStatusID before they are sent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using selvotia;
using System.Runtime.InteropServices;

namespace ElteNo
{
    /// <summary>
    /// Keeps all server state in statics; no other thread is started, so the handshake, the device
    /// helpers and the command loop all run in sequence on the thread that calls Main.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Appended to every outgoing message by vSendMsg and stripped once from the end of each
        /// incoming message by vReadMsg, so every line on the wire ends in CRLF.
        /// </summary>
        private static readonly String NEW_LINE = "\r\n";
        /// <summary>
        /// Joined with vServerMinorVer by a dot to form the reply to eCMD_GET_SERVER_VERSION.
        /// </summary>
        private const string vServerMajorVer = "1.1";
        private const string vServerMinorVer = "20240708.1";
        private const int vSTATUS_GENERAL_ERROR = 0xFF;
        private const int vSTATUS_INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Groups the port, the message ids and the helpers that build and split the ";"-separated
        /// messages exchanged on the socket.
        /// </summary>
        private static class Shared
        {
            //-- Public constants ------------------------------------------------------------------
            public const int PORT = 1234;
            /// <summary>
            /// Compared with the first field of any message that matched no command case; an exact
            /// match closes the device and the socket and ends the process.
            /// </summary>
            public const string MSG_SERVER_TO_EXIT = "Exit";
            public const int HEADER_MODE_UNKNOWN = 0xFF;    // This is a byte

            /// <summary>
            /// The ON values act as bit masks over the mode byte of eCMD_SET_LED: green is bit 1
            /// (value 2) and red is bit 0 (value 1).
            /// </summary>
            public const int LED_MODE_GREEN_OFF = 0;
            public const int LED_MODE_RED_OFF = 0;
            public const int LED_MODE_GREEN_ON = 2;
            public const int LED_MODE_RED_ON = 1;


            /// <summary>
            /// Member values follow declaration order from 0, and a message's first field is that
            /// value in hex: eMSG_INIT is 15 ("0F") and eCMD_SET_LED is 41 ("29"). The first twelve
            /// statuses share their numbers with eStatus. The handshake sends an element for every
            /// member in numeric order, so adding, removing or reordering members changes both the
            /// wire ids and the handshake.
            /// </summary>
            public enum ePROTOCOL
            {
                eSTATUS_HID_SUCCESS,
                eSTATUS_I2C_NACK_ERROR,
                eSTATUS_USB_WRITE_ERROR,
                eSTATUS_USB_READ_ERROR,
                eSTATUS_USB_FLUSH_ERROR,
                eSTATUS_EMPTY_LIST_ERROR,
                eSTATUS_ARRAY_BOUNDS_ERROR,
                eSTATUS_HID_LOCKED_ERROR,
                eSTATUS_WINDOW_HANDLE_ERROR,
                eSTATUS_USB_TIMEOUT_ERROR,
                eSTATUS_ADC_FS_HIGH_ERROR,
                eSTATUS_API_ERROR,
                eSTATUS_GENERAL_ERROR,
                eSTATUS_INVALID_HANDLE_VALUE,
                eSTATUS_PROTOCOL_TRANSACTION_ERROR,

                /// <summary>
                /// eMSG_INIT heads the status line sent after the handshake, and eUNKNOWN is
                /// assigned when a command id field cannot be parsed as hex.
                /// </summary>
                eMSG_INIT,
                eUNKNOWN,
                eMSG_ACK,
                eMSG_SEPARATOR,

                eMSG_PING,
                eMSG_PONG,

                eCMD_GET_DLL_VERSION,
                eCMD_GET_SERVER_VERSION,
                eCMD_GET_GPIO_CONFIG,
                eCMD_SET_GPIO_CONFIG,
                eCMD_READ_GPIO,
                eCMD_WRITE_GPIO,
                eCMD_GET_I2C_CONFIG,
                eCMD_SET_I2C_CONFIG,
                eCMD_READ_I2C,
                eCMD_WRITE_I2C,

                /// <summary>
                /// These ids travel as hex values inside the argument lists of the config commands;
                /// the I2C frequency is carried as a low and a high byte under the two eSUB_PARAM
                /// ids.
                /// </summary>
                ePARAM_GPIO_P1_CONF,
                ePARAM_GPIO_P2_CONF,
                ePARAM_GPIO_WEAK_PUDIS,
                ePARAM_I2C_READ_START_TYPE,
                ePARAM_I2C_PSEUDO_RANDOM_READ,
                ePARAM_I2C_EXT_HOLD,
                ePARAM_I2C_FREQ,
                eSUB_PARAM_I2C_FREQ_LSB,
                eSUB_PARAM_I2C_FREQ_MSB,

                eCMD_GET_LED,
                eCMD_SET_LED,
            };


            //-- Public methods --------------------------------------------------------------------
            public static string GetFormatedMsg(ePROTOCOL command_id, List<Object> args, string separator)
            {
                // Builds "ID;arg;arg". The id is always two upper-case hex digits, byte arguments
                // become two hex digits, strings are appended as they are, and any other object
                // uses ToString. Example: eMSG_INIT with { (byte)0 } and ";" gives "0F;00".
                string ret = string.Format("{0:X02}", (int)command_id);

                // With a null list or a null separator only the id is returned. An empty list
                // still appends one separator, so the result is "ID;" with nothing after it.
                if ((args != null) && (separator != null))
                {
                    int number_of_args = args.Count;
                    ret += separator;
                    foreach (Object arg in args)
                    {
                        if (arg is string)
                        {
                            ret += arg?.ToString();
                        }
                        else if (arg is byte)
                        {
                            ret += string.Format("{0:X02}", arg);
                        }
                        else
                        {
                            ret += arg.ToString();
                        }

                        // Counts down the remaining arguments so that a separator goes only
                        // between arguments and never after the last one.
                        number_of_args--;
                        if (number_of_args > 0) ret += separator;
                    }
                }

                return ret;
            }
            /// <summary>
            /// Splits a received line into fields. A line without the separator becomes a single
            /// field, so field 0 holds either the command id or the whole text: "13" gives { "13"
            /// }, and "29;02;03" gives three fields.
            /// </summary>
            public static string[] GetArgsFromFormatedMsg(string msg, string separator)
            {
                if (! msg.Contains(separator))
                {
                    return new string[] { msg };
                }

                // Split keeps empty fields, so "1B;" yields { "1B", "" }.
                return msg.Split(separator);
            }


            //-- Public properties -----------------------------------------------------------------
            public static readonly IPAddress LOCAL_HOST_IP = new IPAddress(new byte[] { 127, 0, 0, 1 });
        }


        //-- Public enums ----------------------------------------------------------------------
        enum eStatus { HID_SUCCESS, I2C_NACK_ERROR, USB_WRITE_ERROR, USB_READ_ERROR, USB_FLUSH_ERROR,
         EMPTY_LIST_ERROR, ARRAY_BOUNDS_ERROR, HID_LOCKED_ERROR, WINDOW_HANDLE_ERROR, USB_TIMEOUT_ERROR, 
         ADC_FS_HIGH_ERROR, API_ERROR, GENERAL_ERROR = 0xFF, INVALID_HANDLE_VALUE = -1};


        //-- Public constants ------------------------------------------------------------------
        public static readonly Dictionary<int, String> ProtocolElements = new Dictionary<int, string>{
            { (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS, Shared.ePROTOCOL.eSTATUS_HID_SUCCESS.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_I2C_NACK_ERROR, Shared.ePROTOCOL.eSTATUS_I2C_NACK_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_USB_WRITE_ERROR, Shared.ePROTOCOL.eSTATUS_USB_WRITE_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_USB_READ_ERROR, Shared.ePROTOCOL.eSTATUS_USB_READ_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_USB_FLUSH_ERROR, Shared.ePROTOCOL.eSTATUS_USB_FLUSH_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_EMPTY_LIST_ERROR, Shared.ePROTOCOL.eSTATUS_EMPTY_LIST_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_ARRAY_BOUNDS_ERROR, Shared.ePROTOCOL.eSTATUS_ARRAY_BOUNDS_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_HID_LOCKED_ERROR, Shared.ePROTOCOL.eSTATUS_HID_LOCKED_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_WINDOW_HANDLE_ERROR, Shared.ePROTOCOL.eSTATUS_WINDOW_HANDLE_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_USB_TIMEOUT_ERROR, Shared.ePROTOCOL.eSTATUS_USB_TIMEOUT_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_ADC_FS_HIGH_ERROR, Shared.ePROTOCOL.eSTATUS_ADC_FS_HIGH_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_API_ERROR, Shared.ePROTOCOL.eSTATUS_API_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_GENERAL_ERROR, Shared.ePROTOCOL.eSTATUS_GENERAL_ERROR.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_INVALID_HANDLE_VALUE, Shared.ePROTOCOL.eSTATUS_INVALID_HANDLE_VALUE.ToString() },
            { (int)Shared.ePROTOCOL.eSTATUS_PROTOCOL_TRANSACTION_ERROR, Shared.ePROTOCOL.eSTATUS_PROTOCOL_TRANSACTION_ERROR.ToString() },

            { (int)Shared.ePROTOCOL.eMSG_INIT, Shared.ePROTOCOL.eMSG_INIT.ToString() },
            { (int)Shared.ePROTOCOL.eUNKNOWN, Shared.ePROTOCOL.eUNKNOWN.ToString() },
            { (int)Shared.ePROTOCOL.eMSG_ACK, "<<<ACK>>>" },
            { (int)Shared.ePROTOCOL.eMSG_SEPARATOR, ";" },   //Used to separate commands

            { (int)Shared.ePROTOCOL.eMSG_PING, "Ping" },
            { (int)Shared.ePROTOCOL.eMSG_PONG, "Pong" },


            /*
             To send a leading zero in the response, -adding the header for these commands-, formatting must be added and checked for,
             in a similar/equal way to the requester. This is not necessary as it had no observed effect,
             and was done in the requesting side to avoid https://xkcd.com/1053/.
            */
            { (int)Shared.ePROTOCOL.eCMD_GET_DLL_VERSION, Shared.ePROTOCOL.eCMD_GET_DLL_VERSION.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_GET_SERVER_VERSION, Shared.ePROTOCOL.eCMD_GET_SERVER_VERSION.ToString()},

            { (int)Shared.ePROTOCOL.eCMD_GET_GPIO_CONFIG, Shared.ePROTOCOL.eCMD_GET_GPIO_CONFIG.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_SET_GPIO_CONFIG, Shared.ePROTOCOL.eCMD_SET_GPIO_CONFIG.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_READ_GPIO, Shared.ePROTOCOL.eCMD_READ_GPIO.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_WRITE_GPIO, Shared.ePROTOCOL.eCMD_WRITE_GPIO.ToString()},

            { (int)Shared.ePROTOCOL.eCMD_GET_I2C_CONFIG, Shared.ePROTOCOL.eCMD_GET_I2C_CONFIG.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_SET_I2C_CONFIG, Shared.ePROTOCOL.eCMD_SET_I2C_CONFIG.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_READ_I2C, Shared.ePROTOCOL.eCMD_READ_I2C.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_WRITE_I2C, Shared.ePROTOCOL.eCMD_WRITE_I2C.ToString()},

            //SubCommand values
            { (int)Shared.ePROTOCOL.ePARAM_GPIO_P1_CONF, Shared.ePROTOCOL.ePARAM_GPIO_P1_CONF.ToString()},
            { (int)Shared.ePROTOCOL.ePARAM_GPIO_P2_CONF, Shared.ePROTOCOL.ePARAM_GPIO_P2_CONF.ToString()},
            { (int)Shared.ePROTOCOL.ePARAM_GPIO_WEAK_PUDIS, Shared.ePROTOCOL.ePARAM_GPIO_WEAK_PUDIS.ToString()},
            { (int)Shared.ePROTOCOL.ePARAM_I2C_READ_START_TYPE, Shared.ePROTOCOL.ePARAM_I2C_READ_START_TYPE.ToString()},
            { (int)Shared.ePROTOCOL.ePARAM_I2C_PSEUDO_RANDOM_READ, Shared.ePROTOCOL.ePARAM_I2C_PSEUDO_RANDOM_READ.ToString()},
            { (int)Shared.ePROTOCOL.ePARAM_I2C_EXT_HOLD, Shared.ePROTOCOL.ePARAM_I2C_EXT_HOLD.ToString()},
            { (int)Shared.ePROTOCOL.ePARAM_I2C_FREQ, Shared.ePROTOCOL.ePARAM_I2C_FREQ.ToString()},
            { (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_LSB, Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_LSB.ToString()},
            { (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_MSB, Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_MSB.ToString()},

            { (int)Shared.ePROTOCOL.eCMD_GET_LED, Shared.ePROTOCOL.eCMD_GET_LED.ToString()},
            { (int)Shared.ePROTOCOL.eCMD_SET_LED, Shared.ePROTOCOL.eCMD_SET_LED.ToString()}
                                                                };


        //-- Public methods --------------------------------------------------------------------
        #region DLL Imports
        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(IntPtr h, string m, string c, int type);
        #endregion

        /// <summary>
        /// Creates the device COM object from its class id, falling back to the HIDmicroClass type
        /// only when the lookup returns null, and runs the server with it.
        /// </summary>
        static void Main(string[] args)
        {
            StartServer((HIDmicro)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("B7989B3E-1466-40EC-A0AF-2DA8BCF7A91C")) ?? typeof(HIDmicroClass)));
        }

        /// <summary>
        /// Copies an int array into a System.Array of Int32, the form taken by the device's ref
        /// array parameters; because it is a copy, later changes through the returned array do not
        /// reach the input.
        /// </summary>
        static Array toRefArr(int[] arr)
        {
            Array refArr = Array.CreateInstance(typeof(Int32), arr.Length);
            arr.CopyTo(refArr, 0);
            return refArr;
        }
        /// <summary>
        /// Copies a System.Array back into a new int array of the same length.
        /// </summary>
        static int[] fromRefArr(Array refArr)
        {
            int[] arr = new int[refArr.Length];
            refArr.CopyTo(arr, 0);
            return arr;
        }


        /// <summary>
        /// The server response internally uses the selvotia DLL convention for return values, which is different from the naming
        ///  convention of the Communication Protocol, used by the terminal that started the server.
        /// This method converts between these two naming conventions (the values are the same, but the names are different).
        /// </summary>
        static int vConvertToProtocolStatusID(int hid_api_status_id)
        {
            // Only two values differ between the conventions: eStatus.GENERAL_ERROR is 255 and
            // becomes 12, and eStatus.INVALID_HANDLE_VALUE is -1 and becomes 13. Codes 0 to 11
            // pass through unchanged. Callers then cast the result to a byte for the reply.
            switch (hid_api_status_id)
            {
                case (int)eStatus.INVALID_HANDLE_VALUE:
                    {
                        return (int)Shared.ePROTOCOL.eSTATUS_INVALID_HANDLE_VALUE;
                    }
                case (int)eStatus.GENERAL_ERROR:
                    {
                        return (int)Shared.ePROTOCOL.eSTATUS_GENERAL_ERROR;
                    }
                default:
                    {
                        //All other known values match,
                        return hid_api_status_id;
                    }
            }
        }

        /// <summary>
        /// Runs the echo handshake and then connects the device. A handshake mismatch shows a
        /// message box, calls vCloseConnection and returns eSTATUS_PROTOCOL_TRANSACTION_ERROR;
        /// otherwise the device connect status is returned.
        /// </summary>
        static int vInit(Socket handler, HIDmicro hid)
        {
            // The count must equal the number of table entries, one for each ePROTOCOL member; a
            // single element that is not echoed exactly fails the whole handshake.
            if (vSendProtocolElements(handler, ProtocolElements) != ProtocolElements.Count)
            {
                // MessageBox blocks this thread until the user dismisses it, so closing waits for
                // that.
                MessageBox(IntPtr.Zero, "Socket protocol transaction error at server! Please try again.", "Error", 0);
                vCloseConnection(handler, hid);
                return (int)Shared.ePROTOCOL.eSTATUS_PROTOCOL_TRANSACTION_ERROR;
            }

            return vConnectHID(hid); //Automatically connects, if disconnected
        }

        static int vSendMsg(Socket handler, String msg)
        {
            // The message is encoded as ASCII with CRLF added, and the byte count reported by Send
            // is returned.
            byte[] msgBytes = Encoding.ASCII.GetBytes(msg + NEW_LINE);
            return handler.Send(msgBytes);
        }

        /// <summary>
        /// Treats whatever one Receive call delivers, at most 1024 bytes, as one message and
        /// removes a single trailing CRLF if present. When the peer has closed, Receive returns 0
        /// and the result is an empty string.
        /// </summary>
        static String vReadMsg(Socket handler)
        {
            String data_recv = null;

            byte[] bytes = new byte[1024];
            int data_recv_len = handler.Receive(bytes);
            data_recv = Encoding.ASCII.GetString(bytes, 0, data_recv_len);

            if (data_recv.EndsWith(NEW_LINE))
            {
                return data_recv.Substring(0, data_recv.Length - NEW_LINE.Length);
            }
            else
            {
                return data_recv;
            }
        }

        /// <summary>
        /// Returns success at once when the device already reports connected, without touching the
        /// LEDs. Otherwise the return value of connect is converted and returned; after a
        /// successful connect that is confirmed by a second check, both LEDs are flipped.
        /// </summary>
        static int vConnectHID(HIDmicro hid)
        {
            int connection_status = 0;
            if (!hid.selvotia_isConnected(ref connection_status))
            {
                /* Open the selvotia  - the call's return value is used as an error code.*/
                int hid_api_status_id = 0;
                // The converted return value decides the outcome; the value written into
                // hid_api_status_id is not read here.
                int selvotia_status_id = vConvertToProtocolStatusID(hid.selvotia_connect(ref hid_api_status_id));

                if (selvotia_status_id == (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                {
                    /* Check if selvotia connection was successful. */
                    connection_status = 0;
                    if (hid.selvotia_isConnected(ref connection_status))
                    {
                        // Toggle the LEDs on the selvotia by first reading the state and then writing the inverse.
                        byte ledGreen = 0;
                        byte ledRed = 0;

                        hid.selvotia_getLED(ref ledGreen, ref ledRed);
                        // Inverts bit 0 of each LED state just read: green 1 and red 0 become
                        // green 0 and red 1. The second read only updates the local variables.
                        hid.selvotia_setLED((byte)((ledGreen & 1) == 1 ? 0 : 1), (byte)((ledRed & 1) == 1 ? 0 : 1));
                        hid.selvotia_getLED(ref ledGreen, ref ledRed);
                    }
                    else
                    {
                        Console.WriteLine("Is connected != true");
                    }
                }
                else
                {
                    // Prints the name eSTATUS_GENERAL_ERROR for any failed connect; the actual
                    // converted status is still returned below.
                    Console.WriteLine(Shared.ePROTOCOL.eSTATUS_GENERAL_ERROR.ToString());
                }

                return selvotia_status_id;
            }

            return (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS;
        }

        /// <summary>
        /// Closes the device only when it reports connected. When it is not connected, the value
        /// stays 0 and the result is eSTATUS_HID_SUCCESS.
        /// </summary>
        static int vDisconnectHID(HIDmicro hid)
        {
            int dll_api_ret_val = 0;
            int connection_status = 0;
            if (hid.selvotia_isConnected(ref connection_status))
            {
                dll_api_ret_val = hid.selvotia_close();
            }

            return vConvertToProtocolStatusID(dll_api_ret_val);
        }

        /// <summary>
        /// Shuts down and closes the socket only when the device close reports success; for any
        /// other status the socket stays open and that status is returned.
        /// </summary>
        static int vCloseConnection(Socket handler, HIDmicro hid)
        {
            int ret = vDisconnectHID(hid);

            if (ret == (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
            {
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();
            }

            return ret;
        }

        /// <summary>
        /// Sends each table entry in the numeric order of ePROTOCOL and blocks for a reply after
        /// each one, counting the replies that equal the entry exactly. The client must echo every
        /// line in turn, because a missing reply blocks here. Most entries are member names, except
        /// "&lt;&lt;&lt;ACK&gt;&gt;&gt;", ";", "Ping" and "Pong".
        /// </summary>
        static int vSendProtocolElements(Socket handler, Dictionary<int, String> protocol_elements)
        {
            int msgCount = 0;

            // Indexing the table by every enum value relies on the table holding a key for each
            // member; a missing key would throw here.
            foreach (int protocol_element in Enum.GetValues(typeof(Shared.ePROTOCOL)))
            {
                vSendMsg(handler, protocol_elements[protocol_element]);
                // The comparison is exact and case-sensitive, made after vReadMsg strips the CRLF.
                if (vReadMsg(handler).Equals(protocol_elements[protocol_element])) msgCount++;
            }

            return msgCount;
        }

        /// <summary>
        /// Masks a value and returns only its value from the offset onwards.
        /// </summary>
        /// <param name="original_value">The original value to be masked.</param>
        /// <param name="offset">The bit position where the mask starts.</param>
        /// <param name="width">The number of bits in the mask.</param>
        /// <param name="invert_mask">Whether the mask should be inverted or not (if true, only the original_value without the mask will be returned).</param>
        /// <returns>The masked value.</returns>
        static ulong vMaskThenReturn(ulong original_value, byte offset, byte width, bool invert_mask)
        {
            // Starting from 0 means a width of 0 gives an empty mask, so the result is 0, or
            // original_value unchanged when inverted.
            ulong mask = 0;
            // Builds a run of width ones. Example: width 3, offset 2 gives 0b11100. A width of 64
            // or more fills the whole mask.
            for (int i = 0; i < width; i++)
            {
                mask <<= 1;
                mask |= 1;
            }
            mask <<= offset;

            // With invert_mask true the field is cleared and the rest kept: 0xFF with offset 2 and
            // width 3 gives 0xE3. With false it gives 0x1C.
            return original_value & (invert_mask ? ~mask : mask);
        }

        static ulong vMaskThenReturnNewValue(ulong original_value, byte offset, byte width, ulong new_non_offset_data)
        {
            // Clears the field in original_value and ORs in the new data shifted to offset. Bits
            // of the new data above width are not trimmed, so callers must pass data already
            // limited to width. Example: 0xFF, offset 4, width 2, new 1 gives (0xFF & 0xCF) | 0x10
            // = 0xDF.
            return (original_value & vMaskThenReturn(ulong.MaxValue, offset, width, true)) | new_non_offset_data << offset;
        }


        /// <summary>
        /// Serves exactly one client. It binds loopback port 1234, accepts one connection, runs the
        /// handshake and sends the init status. It then loops over commands until "Exit" ends the
        /// process or an exception leaves the loop.
        /// </summary>
        static void StartServer(HIDmicro hid)
        {
            /* Establish the local host IP and port */
            IPAddress ipAddr = Shared.LOCAL_HOST_IP;
            IPEndPoint localEndPoint = new IPEndPoint(ipAddr, Shared.PORT);

            try
            {
                /* Creation TCP/IP Socket using Socket Class Constructor */
                var listener_socket = new Socket(ipAddr.AddressFamily,SocketType.Stream, ProtocolType.Tcp);
                // Bind throws if the port is already taken; the exception reaches the catch below
                // and the method returns.
                listener_socket.Bind(localEndPoint);

                /* Specific size of queue containing Max length pending connection */
                listener_socket.Listen(10);

                /* Accepted a client server connection, and create an Socket object */
                Console.WriteLine("Waiting for a connection...");
                // Blocks until a client connects; only this one accepted socket is used, and later
                // pending connections are never accepted.
                var handler = listener_socket.Accept();
                // Prints the local listening address and port, not the client's remote endpoint.
                Console.WriteLine(String.Format("IP: {0}, Port:{1} is connected.", ipAddr.ToString(), Shared.PORT.ToString()));

                int handler_init_res = vInit(handler, hid);
                // On this status vInit has already shown the error and called vCloseConnection, so
                // nothing more is sent.
                if (handler_init_res == (int)Shared.ePROTOCOL.eSTATUS_PROTOCOL_TRANSACTION_ERROR)
                {
                    return;
                }
                // Tells the client how init went: "0F;00" on success, otherwise "0F;" and the
                // converted status in hex, such as "0F;0C" for a general error. This line is sent
                // before the early return when connecting failed.
                vSendMsg(handler, Shared.GetFormatedMsg(Shared.ePROTOCOL.eMSG_INIT, new List<Object>() { (byte)handler_init_res }, ProtocolElements[(int)Shared.ePROTOCOL.eMSG_SEPARATOR]));
                if (handler_init_res != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                {
                    return;
                }

                String data_recv = null;
                // The separator comes from the same table sent during the handshake, so both sides
                // split on ";".
                String cmd_separator = ProtocolElements[(int)Shared.ePROTOCOL.eMSG_SEPARATOR];

                while (true)
                {
                    // Each pass handles exactly one received message and ends either in a continue
                    // from a command case or in the exit-or-echo step below.
                    data_recv = vReadMsg(handler);
                    String[] data_args = Shared.GetArgsFromFormatedMsg(data_recv, cmd_separator);

                    Shared.ePROTOCOL protFromKey;
                    try
                    {
                        // Field 0 is read as hex, so "29" gives 41, eCMD_SET_LED. Text such as
                        // "Exit" or "Ping" throws here and becomes eUNKNOWN, which has no case and
                        // falls through to the exit-or-echo step.
                        int commandId = Convert.ToInt32(data_args[0], 16);

                        // A numeric string parses to that number even when no member has it, and
                        // such ids match no case below.
                        Enum.TryParse(commandId.ToString(), out protFromKey);
                    }
                    catch (Exception)
                    {
                        protFromKey = Shared.ePROTOCOL.eUNKNOWN;
                    }

                    // Each case sends exactly one reply and continues. Exceptions from converting
                    // argument fields inside a case are not caught in the loop, so they reach the
                    // outer catch and end the session.
                    switch (protFromKey)
                    {
                        // The reply is "15;" followed by the version string; the numeric version
                        // parts are fetched but not sent.
                        case Shared.ePROTOCOL.eCMD_GET_DLL_VERSION:
                            {
                                string DLLVersion = "";
                                byte DLLVersion_Major = 0, DLLVersion_Minor = 0;
                                int DLLVersion_PatchNumber = 0;
                                byte DLL_APIversion_Major = 0, DLL_APIversion_Minor = 0;
                                hid.selvotia_getDLLVersion(ref DLLVersion, ref DLLVersion_Major, ref DLLVersion_Minor,
                                    ref DLLVersion_PatchNumber, ref DLL_APIversion_Major,
                                    ref DLL_APIversion_Minor);

                                List<Object> resp_args = new List<object>() { DLLVersion };
                                vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, resp_args, cmd_separator));

                                continue;
                            }
                        case Shared.ePROTOCOL.eCMD_GET_SERVER_VERSION:
                            {
                                // The reply is "16;" followed by the two version constants joined
                                // by a dot.
                                List<Object> resp_args = new List<object>() { String.Format("{0}.{1}", vServerMajorVer, vServerMinorVer)};
                                vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, resp_args, cmd_separator));
                                continue;
                            }

                        // A ping is recognized only by its hex id "13"; the reply is the bare
                        // "Pong" text, with no id or status.
                        case Shared.ePROTOCOL.eMSG_PING:
                            {
                                vSendMsg(handler, ProtocolElements[(int)Shared.ePROTOCOL.eMSG_PONG]);
                                continue;
                            }

                        // On failure the reply is "28;" plus the status byte. On success no status
                        // is sent and red always comes first: "28;True;False" means red on and
                        // green off.
                        case Shared.ePROTOCOL.eCMD_GET_LED:
                            {
                                byte ledGreen = 0, ledRed = 0;

                                int selvotia_status_id = vConvertToProtocolStatusID(hid.selvotia_getLED(ref ledGreen, ref ledRed));
                                if (selvotia_status_id != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                {
                                    vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)selvotia_status_id }, cmd_separator));
                                }
                                else
                                {
                                    List<object> resp_args = new List<object>() { ledRed != 0 ? "True" : "False", ledGreen != 0 ? "True" : "False" };
                                    vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, resp_args, cmd_separator));
                                }
                                continue;
                            }

                        // Field 2 is the mode byte in hex: "03" turns both LEDs on, "02" turns on
                        // green only, and "00" turns both off. The reply is "29;" plus the status
                        // byte.
                        case Shared.ePROTOCOL.eCMD_SET_LED:
                            {
                                byte ledMode = Convert.ToByte(data_args[2], 16);
                                // Bit 1 of the mode sets green and bit 0 sets red.
                                byte isLedGreenOn = ((ledMode & Shared.LED_MODE_GREEN_ON) == 0 ? (byte)0 : (byte)1);
                                byte isLedRedOn = ((ledMode & Shared.LED_MODE_RED_ON) == 0 ? (byte)0 : (byte)1);

                                int selvotia_status_id = vConvertToProtocolStatusID(hid.selvotia_setLED(isLedGreenOn, isLedRedOn));

                                vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)selvotia_status_id }, cmd_separator));
                                continue;
                            }

                        // Reads the current config first, so parameters the request leaves out
                        // keep their device values. The defaults are only what the variables hold
                        // before that read. A failed read is answered with "18;" and the status,
                        // and nothing is written.
                        case Shared.ePROTOCOL.eCMD_SET_GPIO_CONFIG:
                            {
                                const byte DEFAULT_P1_CFG = 0xA5;
                                const byte DEFAULT_P2_CFG = 0x5A;
                                const byte DEFAULT_WEAK_PUDIS = 0xC3;

                                byte gpioP1Conf = DEFAULT_P1_CFG;
                                byte gpioP2Conf = DEFAULT_P2_CFG;
                                byte gpioWeakPullUpDisable = DEFAULT_WEAK_PUDIS;

                                int resp = vConvertToProtocolStatusID(hid.selvotia_getGPIOconfig(ref gpioP1Conf, ref gpioP2Conf, ref gpioWeakPullUpDisable));

                                if (resp != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                {
                                    vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                    continue;
                                }

                                // Example: field 1 of "05" gives (5-1)>>1 = 2 id/value pairs, read
                                // from fields 3-4 and 5-6. An even count drops the extra field, so
                                // "06" also gives 2 pairs.
                                int paramCount = Convert.ToInt32(data_args[1], 16);
                                paramCount = (paramCount - 1) >> 1; //To consider the CMD column (doesn't have a val, thus the -1) and each parameter&val pair

                                for (int i = 0; i < paramCount; ++i)
                                {
                                    int paramValColumnRelativePos = 3 + 2 * i;
                                    int valColumnRelativePos = paramValColumnRelativePos + 1;

                                    // Ids are ePROTOCOL values in hex: "1F" for P1, "20" for P2
                                    // and "21" for weak pull-up disable. Any other id is skipped
                                    // together with its value.
                                    byte param = Convert.ToByte(data_args[paramValColumnRelativePos], 16);

                                    switch (param)
                                    {
                                        case (int)Shared.ePROTOCOL.ePARAM_GPIO_P1_CONF:
                                            {
                                                gpioP1Conf = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                break;
                                            }
                                        case (int)Shared.ePROTOCOL.ePARAM_GPIO_P2_CONF:
                                            {
                                                gpioP2Conf = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                break;
                                            }
                                        case (int)Shared.ePROTOCOL.ePARAM_GPIO_WEAK_PUDIS:
                                            {
                                                gpioWeakPullUpDisable = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                break;
                                            }

                                        default:
                                            break;
                                    }
                                }

                                // All three values are written together, so a request with a
                                // single pair rewrites the other two with the values just read.
                                resp = vConvertToProtocolStatusID(hid.selvotia_setGPIOconfig(gpioP1Conf, gpioP2Conf, gpioWeakPullUpDisable));
                                vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));

                                continue;
                            }

                        // Replies "17;", the status, then one byte for each requested id in
                        // request order. Field 1 minus one is the number of ids, read from field 3
                        // onward, so "03" means fields 3 and 4. Unknown ids add nothing, so the
                        // reply can be shorter than the request.
                        case Shared.ePROTOCOL.eCMD_GET_GPIO_CONFIG:
                            {
                                const byte DEFAULT_P1_CFG = 0xA5;
                                const byte DEFAULT_P2_CFG = 0x5A;
                                const byte DEFAULT_WEAK_PUDIS = 0xC3;

                                byte gpioP1Conf = DEFAULT_P1_CFG;
                                byte gpioP2Conf = DEFAULT_P2_CFG;
                                byte gpioWeakPullUpDisable = DEFAULT_WEAK_PUDIS;

                                List<Object> resp_args = new List<object>();

                                int resp = vConvertToProtocolStatusID(hid.selvotia_getGPIOconfig(ref gpioP1Conf, ref gpioP2Conf, ref gpioWeakPullUpDisable));
                                if (resp != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                {
                                    vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                    continue;
                                }
                                resp_args.Add((byte)resp);

                                int paramCount = Convert.ToInt32(data_args[1], 16) - 1; //The CMD column doesn't count as a parameter
                                for (int i = 0; i < paramCount; ++i)
                                {
                                    int paramValColumnRelativePos = 3 + i;
                                    byte param = Convert.ToByte(data_args[paramValColumnRelativePos], 16);

                                    switch (param)
                                    {
                                        case (int)Shared.ePROTOCOL.ePARAM_GPIO_P1_CONF:
                                            {
                                                resp_args.Add(gpioP1Conf);
                                                break;
                                            }
                                        case (int)Shared.ePROTOCOL.ePARAM_GPIO_P2_CONF:
                                            {
                                                resp_args.Add(gpioP2Conf);
                                                break;
                                            }
                                        case (int)Shared.ePROTOCOL.ePARAM_GPIO_WEAK_PUDIS:
                                            {
                                                resp_args.Add(gpioWeakPullUpDisable);
                                                break;
                                            }

                                        default:
                                            break;
                                    }
                                }

                                vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, resp_args, cmd_separator));

                                continue;
                            }

                        // Fields are: 2 the pin number passed to the device read, 3 the bank (1 or
                        // 2), 4 the start bit, 5 the field width, and, for writes, one value field
                        // per bit from field 6 on. Both banks are read first so that a write
                        // changes only the chosen bits.
                        case Shared.ePROTOCOL.eCMD_READ_GPIO:
                        case Shared.ePROTOCOL.eCMD_WRITE_GPIO:
                            {
                                const byte GPIO_BANK_GPIO_0_7 = 1;
                                const byte GPIO_BANK_GPIO_8_15 = 2;

                                byte gpioPinNr = Convert.ToByte(data_args[2], 16);
                                byte gpioBank = Convert.ToByte(data_args[3], 16);   // GPIO_BANK_GPIO_0_7 or GPIO_BANK_GPIO_8_15
                                byte gpioBitStart = Convert.ToByte(data_args[4], 16);   // 0-7
                                byte gpioBitFieldWidth = Convert.ToByte(data_args[5], 16); // number of bits

                                byte gpio_ls_states = 0;
                                byte gpio_hs_states = 0;
                                // Request pins
                                //--------------------------------------------------------------
                                int resp = vConvertToProtocolStatusID(hid.selvotia_getGPIOvalue(gpioPinNr, ref gpio_ls_states, ref gpio_hs_states));
                                if (resp != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                {
                                    vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                    continue;
                                }

                                if (protFromKey == Shared.ePROTOCOL.eCMD_WRITE_GPIO)
                                {
                                    // Only to low and high banks
                                    byte write_pattern = 0;
                                    // Bit i of the pattern is bit 0 of field 6+i, so values
                                    // "1","0","1" give 0b101.
                                    for (int i = 0; i < gpioBitFieldWidth; ++i)
                                    {
                                        byte val = Convert.ToByte(data_args[6 + i], 16);
                                        write_pattern |= (byte)((val & 1) > 0 ? 1 << i : 0);
                                    }

                                    // Example: low bank 0xF0, start 2, width 2 and values "1","0"
                                    // give pattern 0b01; bits 2-3 are cleared and 0b0100 is ORed
                                    // in, giving 0xF4. A bank other than 1 or 2 changes neither
                                    // state.
                                    if (gpioBank == GPIO_BANK_GPIO_0_7)
                                    {
                                        gpio_ls_states = (byte)vMaskThenReturnNewValue(gpio_ls_states, gpioBitStart, gpioBitFieldWidth, write_pattern);
                                    }
                                    else
                                    {
                                        if (gpioBank == GPIO_BANK_GPIO_8_15)
                                        {
                                            gpio_hs_states = (byte)vMaskThenReturnNewValue(gpio_hs_states, gpioBitStart, gpioBitFieldWidth, write_pattern);
                                        }
                                    }

                                    // Both banks are written back, the untouched one with the
                                    // value just read. The reply is "1A;" plus the status.
                                    resp = vConvertToProtocolStatusID(hid.selvotia_setGPIOvalue(gpio_ls_states, gpio_hs_states));
                                    vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                }
                                else
                                {
                                    if (protFromKey == Shared.ePROTOCOL.eCMD_READ_GPIO)
                                    {
                                        // The reply is "19;", the status, then one 0 or 1 byte per
                                        // bit, starting at the start bit. For a bank other than 1
                                        // or 2, every bit reads 0.
                                        byte[] bit_pattern = new byte[gpioBitFieldWidth];
                                        List<Object> resp_args = new List<object>();
                                        resp_args.Add((byte)resp);
                                        for (int i = 0; i < gpioBitFieldWidth; ++i)
                                        {
                                            if (gpioBank == GPIO_BANK_GPIO_0_7)
                                            {
                                                bit_pattern[i] = (byte)(vMaskThenReturn(gpio_ls_states, (byte)(gpioBitStart + i), 1, false) > 0 ? 1 : 0);
                                            }
                                            else
                                            {
                                                if (gpioBank == GPIO_BANK_GPIO_8_15)
                                                {
                                                    bit_pattern[i] = (byte)(vMaskThenReturn(gpio_hs_states, (byte)(gpioBitStart + i), 1, false) > 0 ? 1 : 0);
                                                }
                                            }

                                            resp_args.Add(bit_pattern[i]);
                                        }

                                        vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, resp_args, cmd_separator));
                                    }
                                }

                                continue;
                            }

                        // Config and frequency are each read from the device at most once, on the
                        // first parameter that needs them, so fields the request does not set keep
                        // their device values. Once any call fails, later reads are skipped and
                        // resp keeps that first failure.
                        case Shared.ePROTOCOL.eCMD_SET_I2C_CONFIG:
                            {
                                const byte DEFAULT_READ_START_TYPE = 0xA5;
                                const byte DEFAULT_PSEUDO_RANDOM_READ = 0x5A;
                                const byte DEFAULT_EXTERNAL_HOLD_TIME = 0xC3;

                                byte i2cReadStartType = DEFAULT_READ_START_TYPE;
                                byte i2cPseudoRandomRead = DEFAULT_PSEUDO_RANDOM_READ;
                                byte i2cExternClockHold = DEFAULT_EXTERNAL_HOLD_TIME;

                                double i2cFreqKhz = 0;
                                double i2cFreqKhz_MSB = 0;
                                double i2cFreqKhz_LSB = 0;

                                bool isI2cConfigAlreadyChecked = false;
                                bool isI2cFreqAlreadyFetched = false;

                                int resp = (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS;

                                // Uses the same pair layout as eCMD_SET_GPIO_CONFIG: (count-1)>>1
                                // pairs starting at field 3.
                                int paramCount = Convert.ToInt32(data_args[1], 16);
                                paramCount = (paramCount - 1) >> 1; //To consider the CMD column (doesn't have a val, thus the -1) and each parameter&val pair

                                for (int i = 0; i < paramCount; ++i)
                                {
                                    int paramValColumnRelativePos = 3 + (i << 1);
                                    int valColumnRelativePos = paramValColumnRelativePos + 1;

                                    // Ids are "22" read start type, "23" pseudo random read, "24"
                                    // external hold, "26" frequency low byte and "27" frequency
                                    // high byte. Any other id, ePARAM_I2C_FREQ included, is
                                    // skipped.
                                    int param = Convert.ToByte(data_args[paramValColumnRelativePos], 16);

                                    switch (param)
                                    {
                                        case (int)Shared.ePROTOCOL.ePARAM_I2C_READ_START_TYPE:
                                        case (int)Shared.ePROTOCOL.ePARAM_I2C_PSEUDO_RANDOM_READ:
                                        case (int)Shared.ePROTOCOL.ePARAM_I2C_EXT_HOLD:
                                            {
                                                if (! isI2cConfigAlreadyChecked)
                                                {
                                                    if (resp == (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS) resp = vConvertToProtocolStatusID(hid.selvotia_getI2Cconfig(ref i2cReadStartType, ref i2cPseudoRandomRead, ref i2cExternClockHold));
                                                    isI2cConfigAlreadyChecked = true;
                                                }

                                                switch (param)
                                                {
                                                    case (int)Shared.ePROTOCOL.ePARAM_I2C_READ_START_TYPE:
                                                        {
                                                            i2cReadStartType = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                            break;
                                                        }
                                                    case (int)Shared.ePROTOCOL.ePARAM_I2C_PSEUDO_RANDOM_READ:
                                                        {
                                                            i2cPseudoRandomRead = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                            break;
                                                        }
                                                    case (int)Shared.ePROTOCOL.ePARAM_I2C_EXT_HOLD:
                                                        {
                                                            i2cExternClockHold = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                            break;
                                                        }
                                                    default:
                                                        break;
                                                }
                                                break;
                                            }

                                        case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_LSB:
                                        case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_MSB:
                                            {
                                                if (!isI2cFreqAlreadyFetched)
                                                {
                                                    if (resp == (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS) resp = vConvertToProtocolStatusID(hid.selvotia_getI2Cfrequency(ref i2cFreqKhz));
                                                    isI2cFreqAlreadyFetched = true;
                                                }

                                                switch (param)
                                                {
                                                    case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_LSB:
                                                        {
                                                            i2cFreqKhz_LSB = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                            break;
                                                        }
                                                    case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_MSB:
                                                        {
                                                            // The high byte is scaled by 256, so the new
                                                            // frequency is MSB*256+LSB. A request that gives
                                                            // only the low byte leaves the high part at 0.
                                                            i2cFreqKhz_MSB = Convert.ToByte(data_args[valColumnRelativePos], 16);
                                                            i2cFreqKhz_MSB *= 256;
                                                            break;
                                                        }
                                                    default:
                                                        break;
                                                }
                                                break;
                                            }

                                        default:
                                            break;
                                    }
                                }

                                // With no recognized parameter, nothing is read or written and the
                                // reply is "1C;00".
                                if (isI2cConfigAlreadyChecked || isI2cFreqAlreadyFetched)
                                {
                                    if (resp != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                    {
                                        vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                        continue;
                                    }

                                    if (isI2cConfigAlreadyChecked)
                                    {
                                        resp = vConvertToProtocolStatusID(hid.selvotia_setI2Cconfig(i2cReadStartType, i2cPseudoRandomRead, i2cExternClockHold));
                                        if (resp != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                        {
                                            vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                            continue;
                                        }
                                    }

                                    // The frequency is written only when MSB*256+LSB differs from
                                    // the current value. Bytes "01" and "90" give 400, which is
                                    // skipped if the device already reports 400.
                                    if (isI2cFreqAlreadyFetched && (i2cFreqKhz != (i2cFreqKhz_MSB + i2cFreqKhz_LSB)))
                                    {
                                        resp = vConvertToProtocolStatusID(hid.selvotia_setI2Cfrequency(i2cFreqKhz_MSB + i2cFreqKhz_LSB));
                                        if (resp != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                        {
                                            vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                            continue;
                                        }
                                    }
                                }
                                // Sends the success reply "1C;" plus the status; each failure
                                // above already replied in the same form and continued.
                                vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));

                                continue;
                            }

                        // Reads are lazy, as in eCMD_SET_I2C_CONFIG, but here each id is a single
                        // field from field 3 on. The number of ids is field 1 minus one, and
                        // values are appended in request order.
                        case Shared.ePROTOCOL.eCMD_GET_I2C_CONFIG:
                            {
                                const byte DEFAULT_READ_START_TYPE = 0xA5;
                                const byte DEFAULT_PSEUDO_RANDOM_READ = 0x5A;
                                const byte DEFAULT_EXTERNAL_HOLD_TIME = 0xC3;

                                byte i2cReadStartType = DEFAULT_READ_START_TYPE;
                                byte i2cPseudoRandomRead = DEFAULT_PSEUDO_RANDOM_READ;
                                byte i2cExternClockHold = DEFAULT_EXTERNAL_HOLD_TIME;

                                double i2cFreqKhz = 0;

                                bool isI2cConfigAlreadyChecked = false;
                                bool isI2cFreqAlreadyFetched = false;

                                int resp = (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS;

                                List<Object> resp_args = new List<object>();

                                int paramCount = Convert.ToInt32(data_args[1], 16) - 1; //The CMD column doesn't count as a parameter

                                for (int i = 0; i < paramCount; ++i)
                                {
                                    int paramValColumnRelativePos = 3 + i;

                                    int param = Convert.ToByte(data_args[paramValColumnRelativePos], 16);

                                    switch (param)
                                    {
                                        case (int)Shared.ePROTOCOL.ePARAM_I2C_READ_START_TYPE:
                                        case (int)Shared.ePROTOCOL.ePARAM_I2C_PSEUDO_RANDOM_READ:
                                        case (int)Shared.ePROTOCOL.ePARAM_I2C_EXT_HOLD:
                                            {
                                                if (!isI2cConfigAlreadyChecked)
                                                {
                                                    if (resp == (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS) resp = vConvertToProtocolStatusID(hid.selvotia_getI2Cconfig(ref i2cReadStartType, ref i2cPseudoRandomRead, ref i2cExternClockHold));
                                                    isI2cConfigAlreadyChecked = true;
                                                }

                                                switch (param)
                                                {
                                                    case (int)Shared.ePROTOCOL.ePARAM_I2C_READ_START_TYPE:
                                                        {
                                                            resp_args.Add(i2cReadStartType);
                                                            break;
                                                        }
                                                    case (int)Shared.ePROTOCOL.ePARAM_I2C_PSEUDO_RANDOM_READ:
                                                        {
                                                            resp_args.Add(i2cPseudoRandomRead);
                                                            break;
                                                        }
                                                    case (int)Shared.ePROTOCOL.ePARAM_I2C_EXT_HOLD:
                                                        {
                                                            resp_args.Add(i2cExternClockHold);
                                                            break;
                                                        }
                                                    default:
                                                        break;
                                                }
                                                break;
                                            }

                                        case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_LSB:
                                        case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_MSB:
                                            {
                                                if (!isI2cFreqAlreadyFetched)
                                                {
                                                    if (resp == (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS) resp = vConvertToProtocolStatusID(hid.selvotia_getI2Cfrequency(ref i2cFreqKhz));
                                                    isI2cFreqAlreadyFetched = true;
                                                }

                                                switch (param)
                                                {
                                                    case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_LSB:
                                                        {
                                                            // The frequency is truncated to an integer and split
                                                            // into bytes: 400 is 0x190, so the low byte is 0x90
                                                            // and the high byte is 0x01.
                                                            resp_args.Add((byte)((int)i2cFreqKhz & 0xFF));
                                                            break;
                                                        }
                                                    case (int)Shared.ePROTOCOL.eSUB_PARAM_I2C_FREQ_MSB:
                                                        {
                                                            resp_args.Add((byte)(((int)i2cFreqKhz >> 8) & 0xFF));
                                                            break;
                                                        }
                                                    default:
                                                        break;
                                                }
                                                break;
                                            }

                                        default:
                                            break;
                                    }
                                }

                                // The status is put first only when a device read took place, so a
                                // request with no recognized ids gets just "1B;" and an empty
                                // field. When a read failed, the status still leads and the values
                                // after it are whatever the variables hold.
                                if (isI2cConfigAlreadyChecked || isI2cFreqAlreadyFetched)
                                {
                                    resp_args.Insert(0, (byte)resp);
                                }

                                vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, resp_args, cmd_separator));

                                continue;
                            }

                        // Fields are: 2 converted and ignored, 3 the device address, 4 the
                        // register, 5 the start bit, 6 the field width, 7 the register width in
                        // bytes, and, for writes, the value bytes from field 8 on, low byte first.
                        case Shared.ePROTOCOL.eCMD_READ_I2C:
                        case Shared.ePROTOCOL.eCMD_WRITE_I2C:
                            {
                                Convert.ToByte(data_args[2], 16);
                                byte i2cAddress = Convert.ToByte(data_args[3], 16);
                                byte startBitPos = Convert.ToByte(data_args[5], 16);    // 0-31
                                byte bitFieldWidth = Convert.ToByte(data_args[6], 16);  // 1-32
                                byte i2cRegister = Convert.ToByte(data_args[4], 16);
                                byte regWidth_Unit = Convert.ToByte(data_args[7], 16);
                                int[] i2cRegisters = { i2cRegister };
                                Array i2cRegisterRefArr = toRefArr(i2cRegisters);

                                // The number of bytes covering bits 0 to start+width-1, rounded up
                                // to whole registers. Example: start 4, width 8 and unit 1 give
                                // (4+8+7)/8 = 2 bytes; unit 2 gives (4+8+15)/16*2 = 2.
                                int regWrite_arr_len = (startBitPos + bitFieldWidth + (regWidth_Unit * 8 - 1)) / (8 * regWidth_Unit) * regWidth_Unit;
                                Array val = Array.CreateInstance(typeof(Int32), regWrite_arr_len);

                                ulong newBuf = 0;
                                int resp = (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS;

                                /*Do more check for single register field read-modify-write*/
                                bool isSingleByteDataFieldWriteOperation = ((protFromKey == Shared.ePROTOCOL.eCMD_WRITE_I2C) && (startBitPos == 0) && (bitFieldWidth % (regWidth_Unit << 3) == 0));

                                if(! isSingleByteDataFieldWriteOperation)
                                {
                                    // Reads val.Length bytes from the one register in
                                    // i2cRegisterRefArr into val; on failure the status is sent
                                    // for both reads and writes.
                                    resp = vConvertToProtocolStatusID(hid.selvotia_readI2C(i2cAddress, (byte)val.Length, 1, ref val, ref i2cRegisterRefArr, false));
                                    if (resp != (int)Shared.ePROTOCOL.eSTATUS_HID_SUCCESS)
                                    {
                                        vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                        continue;
                                    }

                                    for (int i = 0; i < regWrite_arr_len; ++i)
                                    {
                                        // Only the low 8 bits of each Int32 element are used.
                                        uint val_as_uint = (uint)(((int)val.GetValue(i)) & 0xFF);
                                        // Packs the bytes read little-endian into newBuf: byte i
                                        // lands at bits 8*i..8*i+7. newBuf is 64 bits wide, so a
                                        // field of up to 32 bits holds at any start bit 0-31.
                                        newBuf = vMaskThenReturnNewValue(newBuf, (byte)(i << 3), 8, val_as_uint);
                                    }
                                }

                                if (protFromKey == Shared.ePROTOCOL.eCMD_WRITE_I2C)
                                {
                                    // Field 1 minus six is the number of value bytes, taken from
                                    // field 8 onward and packed low byte first into bit_pattern.
                                    int val_len = Convert.ToInt32(data_args[1], 16) - 6;
                                    ulong bit_pattern = 0;

                                    for (int i = 0; i < val_len; ++i)
                                    {
                                        bit_pattern = vMaskThenReturnNewValue(bit_pattern, (byte)(i << 3), 8, Convert.ToByte(data_args[8 + i], 16));
                                    }

                                    // The pattern is trimmed to width and spliced in at the start
                                    // bit. Example: read bytes 0x12,0x34 give newBuf 0x3412. Start
                                    // 4, width 8 and value 0xAB clear bits 4-11 to get 0x3002,
                                    // then OR in 0xAB0 to get 0x3AB2, which is sent as 0xB2,0x3A.
                                    newBuf = vMaskThenReturnNewValue(newBuf, startBitPos, bitFieldWidth, vMaskThenReturn(bit_pattern, 0, bitFieldWidth, false));
                                    for (int i = 0; i < regWrite_arr_len; ++i)
                                    {
                                        // Unpacks low byte first, the reverse of the packing done
                                        // after the read.
                                        val.SetValue((byte)(newBuf & 0xFF), i);

                                        newBuf >>= 8;
                                    }

                                    // The reply is "1E;" plus the status of the write.
                                    resp = vConvertToProtocolStatusID(hid.selvotia_writeI2C(i2cAddress, (byte)val.Length, 1, ref val, ref i2cRegisterRefArr, false));
                                    vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, new List<object>() { (byte)resp }, cmd_separator));
                                }
                                else
                                {
                                    if (protFromKey == Shared.ePROTOCOL.eCMD_READ_I2C)
                                    {
                                        List<Object> resp_args = new List<object>();

                                        resp_args.Add((byte)resp);

                                        // Extracts the field, shifts it down to bit 0 and sends
                                        // (width+7)/8 bytes low byte first after the status.
                                        // Example: read bytes 0x12,0x34 with start 4 and width 8
                                        // give 0x41, and the reply is "1D;00;41".
                                        uint val_as_uint32 = (uint)(vMaskThenReturn(newBuf, startBitPos, bitFieldWidth, false) >> startBitPos);
                                        int bitFieldWidth_ByteCount = (bitFieldWidth + 7) / 8;
                                        for (int i = 0; i < bitFieldWidth_ByteCount; ++i)
                                        {
                                            resp_args.Add((byte)(val_as_uint32 & 0xFF));
                                            val_as_uint32 >>= 8;
                                        }

                                        vSendMsg(handler, Shared.GetFormatedMsg(protFromKey, resp_args, cmd_separator));
                                    }
                                }

                                continue;
                            }
                    }

                    // Reached only for messages whose id has no case. "Exit" must match field 0
                    // exactly, case included.
                    if (data_args[0] == Shared.MSG_SERVER_TO_EXIT)
                    {
                        vCloseConnection(handler, hid);

                        // The process exits even when a failed device close left the socket open.
                        Environment.Exit(0);
                    }
                    else
                    {
                        // Any other message is sent back whole, with CRLF added again by vSendMsg.
                        vSendMsg(handler, data_recv);  //Echo command
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends StartServer after it is printed; Main then returns and the
                // process ends.
                Console.WriteLine(e.ToString());
            }
        }
    }
}
