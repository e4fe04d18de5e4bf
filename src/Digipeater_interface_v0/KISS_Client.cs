/*
 * Speaks KISS framing over TCP. Send escapes a payload into one frame and writes it. StartRX runs
 * a loop that unescapes incoming bytes and hands each complete frame, without its type byte, to a
 * caller function. Connect must run first, because it stores the host and port that reconnection
 * reuses. Any read or write failure only sets a shared flag, and a loop polling once a second then
 * reconnects and reports the result through the status callback.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Digipeater_interface_v0
{
    class KISS_Client
    {
        IPAddress server_address;
        TcpClient tcpclnt;
        Stream stm;
        string Address;
        int Port;

        /// <summary>
        /// Copies input[shift..length-1] into a new array of length minus shift bytes. RX passes a
        /// shift of 1 to drop the frame's type byte.
        /// </summary>
        byte[] shift_right_by(byte[] input, int shift, int length)
        {
            var rx_shift = new byte[length - shift];
            for (var i = shift; i < length; i++)
            {
                rx_shift[i - shift] = input[i];
            }
            return rx_shift;
        }

        /// <summary>
        /// Receives true after a successful connect and false after a failed one. The constructor
        /// installs a no-op so that the callback is set before the first Connect.
        /// </summary>
        Action<bool> callback;

        public void AssignStatusCallback(Action<bool> input)
        { callback = input; }
        /// <summary>
        /// Each call starts its own receive task, which starts its own reconnection task. process
        /// runs on that background task once per frame, and its return value is ignored.
        /// </summary>
        public void StartRX(Func<byte[], bool> process)
        {
            Task rxTask = new Task(() => RX(process));
            rxTask.Start();
        }
        void update_callback_default(bool status) { }

        /// <summary>
        /// Set on any failure by Send or RX, and cleared only by ReconnectThread after a successful
        /// connect.
        /// </summary>
        bool doReconnect;

        void Reconnect()
        {
            doReconnect = true;
        }
        /// <summary>
        /// Reads chunks of up to 250 bytes and decodes them one byte at a time. escaped, counter,
        /// outsideFrame and overflow persist between reads, so a frame can span several chunks.
        /// </summary>
        void RX(Func<byte[], bool> process)
        {
            Task reconnection = new Task(() => ReconnectThread());
            reconnection.Start();
            byte[] rx_buffer = new byte[100000];
            bool escaped = false;
            int counter = 0;
            bool outsideFrame = true;
            bool overflow = false;


            byte[] transfer = new byte[250];
            while (true)
            {
                try
                {
                    if (stm != null)
                    {
                        int Received = stm.Read(transfer, 0, transfer.Length);
                        if (Received > 0)
                        {
                            for (int i = 0; i < Received; i++)
                            {
                                Console.Write(transfer[i].ToString() + " ");
                            }
                            Console.WriteLine(" ");
                            for (int i = 0; i < Received; i++)
                            {
                                byte x = transfer[i];
                                // The escape byte DB was already stored at counter-1. DC or DD
                                // overwrites it with a literal C0 or DB, so 41 DB DC ends as 41
                                // C0.
                                if (escaped == true)
                                {
                                    if (x == 0xDC)
                                    {
                                        rx_buffer[--counter] = 0xC0;
                                        counter++;
                                    }
                                    if (x == 0xDD)
                                    {
                                        rx_buffer[--counter] = 0xDB;
                                        counter++;
                                    }
                                    escaped = false;
                                }
                                else
                                {
                                    // A C0 seen outside a frame only opens one; the next C0 closes
                                    // it. For example, C0 00 41 DB DC C0 leaves counter at 3, and
                                    // process receives the two bytes 41 C0.
                                    if (x == 0xC0)
                                    {
                                        if (outsideFrame)
                                        {
                                            outsideFrame = false;
                                            continue; //the next character should be an identifier of the kind of byte array
                                        }
                                        else
                                        {
                                            outsideFrame = true;
                                        }
                                        
                                        // Frames that overflowed or that hold no bytes are
                                        // dropped. Either way, the state resets for the next
                                        // frame.
                                        if (!overflow && counter > 0)
                                        {
                                            byte[] rawResult = shift_right_by(rx_buffer, 1, counter);
                                            process(rawResult);
                                        }
                                        counter = 0;
                                        overflow = false;
                                    }
                                    else if (counter >= rx_buffer.Length)
                                    {
                                        overflow = true; // frame too long for the receive buffer, dropped at its end
                                    }
                                    else if (x == 0xDB)
                                    {
                                        escaped = true;
                                        rx_buffer[counter++] = x;
                                    }
                                    else
                                        rx_buffer[counter++] = x;
                                }
                            }
                        }
                        else
                        {
                            // End of stream: the TNC closed the connection.
                            Reconnect();
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any read exception requests a reconnect. The pause keeps the loop from
                    // retrying at full speed while ReconnectThread works.
                    Reconnect();
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Produces C0 00, then the payload with C0 written as DB DC and DB written as DB DD, then
        /// a closing C0. The buffer is sized 2n+3 for the case where every byte is escaped, then
        /// trimmed to index+1. For example, {01, C0} becomes C0 00 01 DB DC C0.
        /// </summary>
        byte[] to_kiss(byte[] input)
        {
            var index = 0;
            byte FEND = 0xC0;
            byte FESC = 0xDB;
            byte TFESC = 0xDD;
            byte TFEND = 0xDC;

            var ByteLength = input.Length;
            byte[] output = new byte[ByteLength * 2 + 3];

            output[index++] = FEND;
            output[index++] = 0; // Identifier for KISS RF packet

            for (var i = 0; i < ByteLength; i++)
            {
                if (input[i] == FEND)
                {
                    output[index++] = FESC;
                    output[index++] = TFEND;
                }
                else if (input[i] == FESC)
                {
                    output[index++] = FESC;
                    output[index++] = TFESC;
                }
                else
                {
                    output[index++] = input[i];
                }
            }
            output[index] = FEND;
            var ioutput = new byte[index + 1];
            for (var i = 0; i < index + 1; i++)
            {
                ioutput[i] = output[i];
            }
            return ioutput;
        }
        /// <summary>
        /// Each pass closes the old stream and socket, ignoring errors, and calls Connect with the
        /// stored target. The callback fires twice per attempt: once inside Connect and once here.
        /// The flag stays set after a failure, so the next pass retries.
        /// </summary>
        void ReconnectThread()
        {
            while (true)
            {
                if (doReconnect)
                {
                    Console.WriteLine("Connection NOK");
                    try
                    {
                        tcpclnt.GetStream().Close();
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Could not close stream");
                    }
                    try
                    {
                        tcpclnt.Close();
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Could not close socket");
                    }
                    if (Connect(Address, Port))
                    {
                        doReconnect = false;
                        callback(true);
                    }
                    else
                    {
                        callback(false);
                    }
                }
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Writes on the caller's thread. With no stream, or on a write error, the payload is
        /// neither sent nor queued; only a reconnect is requested.
        /// </summary>
        public void Send(byte[] input)
        {
            Console.WriteLine("Sending " + input.Length.ToString());
            var packetOut = to_kiss(input);
            try
            {
                if (stm != null)
                {
                    stm.Write(packetOut, 0, packetOut.Length);
                }
                else
                {
                    Reconnect();
                }
            }
            catch (Exception)
            {
                Reconnect();
            }
        }
        public KISS_Client()
        {
            AssignStatusCallback(update_callback_default);
        }
        /// <summary>
        /// Uses the first resolved address and waits at most one second for the connection. Address
        /// and Port are stored before anything can fail, so reconnects target the same host. Every
        /// outcome goes to the callback as well as to the return value.
        /// </summary>
        public bool Connect(string address, int port)
        {
            Address = address;
            Port = port;
            try
            {
                server_address = Dns.GetHostAddresses(address)[0];
                tcpclnt = new TcpClient();
                var reconnection = tcpclnt.BeginConnect(server_address, port, null, null);//Asynchronusly waiting for connecting to the server
                var connected = reconnection.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1)); //waiting for 1s or until connected
                if (!connected)
                {
                    Console.WriteLine("Failed to connect.");
                    callback(false);
                    return false;
                }

                tcpclnt.EndConnect(reconnection);
                stm = tcpclnt.GetStream();
                callback(true); //Once the connection is gained, the client can inform the callback forming the piping
                return true;

            }
            catch (Exception)
            {
                callback(false);
                return false;
            }
        }
    }
}
