/*
 * Wraps a stream as an HTTP request body that is copied in 4096-byte chunks. After each chunk it
 * raises OnProgress with the percentage sent, and it stops when the token is cancelled.
 * TryComputeLength reports the stream's Length so the body size is known up front, so the wrapped
 * stream must support Length.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BaseCGI
{
    class ProgressableStreamContent : HttpContent
    {
        public delegate void ProgressChangedMethod(double progress);
        public event ProgressChangedMethod OnProgress;

        const int BUFFER_SIZE = 4096;

        Stream _content;
        CancellationToken _cancelToken;

        public ProgressableStreamContent(Stream content, CancellationToken token)
        {
            _content = content;
            _cancelToken = token;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return Task.Run(() =>
            {
                var buffer = new Byte[BUFFER_SIZE];

                // The wrapped stream is disposed when the copy finishes or throws.
                using (_content)
                {
                    double bytesSent = 0;
                    while (true)
                    {
                        int bytes = _content.Read(buffer, 0, buffer.Length);
                        if (bytes <= 0) break;
                        // Cancellation is checked only after a successful read, so a stream that
                        // is already at its end finishes normally.
                        if (_cancelToken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException(_cancelToken);   // the task ends canceled, not as a whole body
                        }

                        stream.Write(buffer, 0, bytes);
                        bytesSent = bytesSent + bytes;
                        // Progress is a share of the whole stream length: after 8192 of 16384
                        // bytes it reports 50.
                        OnProgress?.Invoke(bytesSent / _content.Length * 100);
                    }
                }

            }, _cancelToken);
        }


        protected override bool TryComputeLength(out long length)
        {
            if (_content != null)
            {
                length = _content.Length;
                return true;
            }
            else
            {
                length = 0;
                return false;
            }
        }

        /// <summary>
        /// On explicit disposal the wrapped stream is closed, even if serialization never ran.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content.Close();
                _content.Dispose();
            }

            base.Dispose(disposing);
        }

    }

}
