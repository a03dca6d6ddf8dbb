/*
 * Connects to a STOMP broker over plain TCP and subscribes to /queue/consumerName, with the
 * CONNECT and SUBSCRIBE exchanges finished synchronously in the constructor. After that, a
 * background thread reads NUL-terminated frames and raises OnMessageReceived with the body of each
 * MESSAGE frame. Writes go straight to the network stream, while reads go through a BufferedStream
 * over the same socket. Messages that arrive before a handler is attached pass without any handler
 * call.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GALLANIX.MQ.Base
{
    public delegate void QMessageReceivedDelegate(string message);

    /// <summary>
    /// Consumes the queue consumerName of an ActiveMQ broker over STOMP 1.2; with the virtual topic
    /// convention, Consumer.X.VirtualTopic.T gets its own copy of every message sent to VirtualTopic.T.
    /// </summary>
    public class TopicSubscriber
    {
        private NotifierLogger logger = new NotifierLogger();
        private Stream stream;
        private Stream input;

        public event QMessageReceivedDelegate OnMessageReceived;

        public TopicSubscriber(string topic, string topicAddress, string consumerName)
        {
            Uri address = new Uri(topicAddress);
            stream = new TcpClient(address.Host, address.Port).GetStream();
            // ReadFrame reads one byte at a time, so the buffer avoids a socket read for each
            // byte.
            input = new BufferedStream(stream);

            // SendFrame appends the blank line and the NUL, so only the command and headers are
            // passed here.
            SendFrame("CONNECT\naccept-version:1.2\nhost:" + address.Host);
            ExpectFrame("CONNECTED");
            // With ack:auto the broker needs no ACK frames, and the receipt header makes it answer
            // with RECEIPT. The constructor therefore returns only once the subscription is
            // active.
            SendFrame("SUBSCRIBE\nid:0\ndestination:/queue/" + consumerName + "\nack:auto\nreceipt:subscribed");
            ExpectFrame("RECEIPT");
            logger.DebugLvl("TopicSubscriber", 5, "Subscribed to [{0}] through [{1}] at [{2}]", topic, consumerName, topicAddress);

            // As a background thread, the reader does not keep the process alive after the
            // foreground threads end.
            new Thread(ReadMessages) { IsBackground = true }.Start();
        }

        private void SendFrame(string headers)
        {
            byte[] frame = Encoding.UTF8.GetBytes(headers + "\n\n\0");
            stream.Write(frame, 0, frame.Length);
        }

        private void ExpectFrame(string command)
        {
            string frame = ReadFrame();
            // A null frame means the connection closed. An ERROR frame or any other frame also
            // makes the constructor throw.
            if (frame == null || !frame.StartsWith(command + "\n"))
            {
                throw new IOException(string.Format("Expected {0} from the broker, got [{1}]", command, frame));
            }
        }

        /// <summary>
        /// Reads one frame up to its NUL byte, past the newlines that may stand between frames; null when the connection closes.
        /// </summary>
        private string ReadFrame()
        {
            MemoryStream frame = new MemoryStream();
            int b;
            while ((b = input.ReadByte()) != 0)
            {
                if (b < 0)
                {
                    return null;
                }
                // Newlines are dropped only before the first byte, which skips the EOLs that may
                // come between frames. Inside a frame they separate the headers and are kept:
                // "\n\nMESSAGE\n…" is stored as "MESSAGE\n…".
                if (frame.Length > 0 || (b != '\n' && b != '\r'))
                {
                    frame.WriteByte((byte)b);
                }
            }
            // The bytes are decoded together so that multibyte UTF-8 characters are not split.
            return Encoding.UTF8.GetString(frame.ToArray());
        }

        private void ReadMessages()
        {
            try
            {
                string frame;
                while ((frame = ReadFrame()) != null)
                {
                    if (!frame.StartsWith("MESSAGE\n"))
                    {
                        logger.DebugLvl("TopicSubscriber", 5, "Ignoring frame [{0}]", frame);
                        continue;
                    }
                    try
                    {
                        // The body starts after the first blank line. For example,
                        // "MESSAGE\ndestination:x\n\n<a/>" gives "<a/>".
                        OnMessageReceived?.Invoke(frame.Substring(frame.IndexOf("\n\n") + 2));
                    }
                    catch (Exception e)
                    {
                        // Catching errors for each message keeps one failing handler from stopping
                        // the read loop.
                        logger.DebugLvl("TopicSubscriber", 1, "Failed to process a message: {0}", e);
                    }
                }
            }
            catch (IOException e)
            {
                // The reader thread then ends, and nothing here reconnects.
                logger.DebugLvl("TopicSubscriber", 1, "Connection lost: {0}", e.Message);
            }
        }
    }
}
