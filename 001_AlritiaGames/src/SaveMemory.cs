using System;

namespace Alritia.Games
{
    /// <summary>
    /// The latest cloud-save head known to this client.
    /// <see cref="Changed"/> fires whenever it moves.
    /// </summary>
    public sealed class SaveMemory
    {
        string _head;

        /// <summary>Fires with the new head.</summary>
        public event Action<string> Changed;

        /// <summary>The latest save head (null until known).</summary>
        public string Head => _head;

        /// <summary>Load a previously stored head; empty counts as unknown.</summary>
        public void Load(string head)
        {
            // Load never raises Changed; only Set does.
            _head = string.IsNullOrEmpty(head) ? null : head;
        }

        /// <summary>
        /// Set always raises Changed, even when the head is unchanged or null.
        /// </summary>
        internal void Set(string head)
        {
            _head = head;
            Changed?.Invoke(head);
        }
    }
}
