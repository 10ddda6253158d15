using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Alritia.Games
{
    /// <summary>
    /// A pending pairing a reader scans with their phone: the QR here,
    /// the same page as <see cref="Url"/>, <see cref="UserCode"/> for typing.
    /// Hand it to <see cref="WaitAsync"/> to get the Account.
    /// </summary>
    public sealed class QrSignIn
    {
        readonly AlritiaClient _client;

        internal string PollToken { get; }
        internal string Verifier { get; }
        internal string Relay { get; }
        internal TimeSpan Interval { get; set; }

        internal QrSignIn(AlritiaClient client, string pollToken, string verifier, string relay)
        {
            _client = client;
            PollToken = pollToken;
            Verifier = verifier;
            Relay = relay;
        }

        /// <summary>The code for typing instead of scanning.</summary>
        public string UserCode { get; internal set; }

        public string VerificationUri { get; internal set; }

        public string Url { get; internal set; }

        public QrCode Qr { get; internal set; }

        public DateTime ExpiresAt { get; internal set; }

        /// <summary>Block until the person finishes on their phone.</summary>
        public Task<Account> WaitAsync(CancellationToken cancel = default)
        {
            return _client.FinishQr(this, cancel);
        }
    }

    /// <summary>
    /// The scan code as a grid of modules: one char per module, anything but
    /// '1' is light.
    /// </summary>
    public sealed class QrCode
    {
        readonly List<string> _rows;

        internal QrCode(List<string> rows)
        {
            // The row list is held, not copied.
            _rows = rows;
        }

        /// <summary>
        /// Size counts rows only; the grid is treated as square.
        /// </summary>
        public int Size => _rows.Count;

        public bool IsDark(int row, int column)
        {
            // Coordinates outside the grid, or past the end of a short row, read as light; ToRgba
            // relies on this for its border.
            return row >= 0 && row < _rows.Count && column >= 0 && column < _rows[row].Length && _rows[row][column] == '1';
        }

        /// <summary>
        /// RGBA pixels with a light surround of <paramref name="border"/> modules:
        /// black modules on white, fully opaque.
        /// </summary>
        public byte[] ToRgba(int pixelsPerModule, int border = 4)
        {
            // With Size 25, border 4 and 8 pixels per module, side is (25 + 8) * 8 = 264 and the
            // buffer is 264 * 264 * 4 = 278,784 bytes.
            var side = (Size + border * 2) * pixelsPerModule;
            var pixels = new byte[side * side * 4];
            for (var y = 0; y < side; y++)
            {
                for (var x = 0; x < side; x++)
                {
                    // In the border the module index is negative or at least Size, so the pixel is
                    // light.
                    var dark = IsDark(y / pixelsPerModule - border, x / pixelsPerModule - border);
                    // Pixels are row-major, four bytes each in R, G, B, A order.
                    var at = (y * side + x) * 4;
                    var v = dark ? (byte)0 : (byte)255;
                    pixels[at] = v;
                    pixels[at + 1] = v;
                    pixels[at + 2] = v;
                    pixels[at + 3] = 255;
                }
            }
            return pixels;
        }
    }
}
