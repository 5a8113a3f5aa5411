/*
 * Asks Raven's companion for an image of a screen rectangle over a RavenSpeechConnection socket
 * and returns the image bytes. It writes one screenshot request with RavenSpeechProtocol, reads a
 * typed reply, then reads the image. One 30-second token bounds the whole exchange, and cancelling
 * it closes the socket so that blocked reads fail. Any exception raised once the token has fired
 * is rethrown as a TimeoutException.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

namespace CybeBex
{
    /// <summary>Captures Rhino's visible screen bounds through Raven's companion.</summary>
    internal static class RavenScreenCapture
    {
        internal static byte[] CaptureScreen(double x, double y, double width, double height)
        {
            string? executable = RavenCompanionLocation.ExecutablePath(typeof(RavenScreenCapture).Assembly.Location);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var client = new RavenSpeechConnection();
            bool disposeClient = false;
            try
            {
                TcpClient? connection = client.Connect(executable, timeout.Token, null);
                try
                {
                    using CancellationTokenRegistration registration = timeout.Token.Register(() => connection.Close());
                    timeout.Token.ThrowIfCancellationRequested();
                    NetworkStream stream = connection.GetStream();
                    // The invariant culture and "R" round-trip format give comma-separated values
                    // with a decimal point. Example: 10.5, 20, 800, 600 becomes "10.5,20,800,600".
                    string payload = string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R},{3:R}", x, y, width, height);
                    RavenSpeechProtocol.Write(stream, "screenshot", payload, "");

                    (string type, string text, _) = RavenSpeechProtocol.Read(stream);
                    // An error reply carries its message text, which becomes the exception
                    // message.
                    if (type == "error")
                    {
                        throw new InvalidOperationException(text);
                    }
                    if (type != "screenshot")
                    {
                        throw new InvalidOperationException("Unexpected Raven screenshot response.");
                    }
                    byte[] imageData = RavenSpeechProtocol.ReadImage(stream);
                    // True only after the image is fully read; Finish receives false on every
                    // failure path.
                    disposeClient = true;
                    return imageData;
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Dispose();
                    }
                }
            }
            catch (Exception exception) when (timeout.IsCancellationRequested)
            {
                throw new TimeoutException("Raven screenshot capture timed out. Check Raven's screen-recording permission and retry.", exception);
            }
            finally
            {
                client.Finish(disposeClient);
            }
        }
    }
}
