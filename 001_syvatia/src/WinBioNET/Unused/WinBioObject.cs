/*
 * Gives objects that wrap a native handle an identity based on that handle, and gives disposable
 * ones a dispose pattern whose finalizer warns about a leak.
 */
using System;
using System.Diagnostics;

namespace WinBioNET.Unused
{
    public class WinBioObject : IEquatable<WinBioObject>
    {
        private IntPtr _handle = IntPtr.Zero;

        protected void SetID(IntPtr handle)
        {
            this._handle = handle;
        }

        /// <summary>
        /// Any two WinBioObject instances with equal handles compare equal, even when their
        /// concrete types differ.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is WinBioObject))
            {
                return false;
            }
            return this.Equals((WinBioObject)other);
        }

        public bool Equals(WinBioObject other)
        {
            if (other == null)
            {
                return false;
            }
            return this._handle.Equals(other._handle);
        }

        public override int GetHashCode()
        {
            return this._handle.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}({1})", this.GetType().Name, this._handle);
        }
    }

    public abstract class WinBioResource : WinBioObject, IDisposable
    {
        protected abstract void Dispose(bool manual);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            // KeepAlive keeps the object reachable up to this point, so it cannot be finalized
            // while the calls above run.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs only when Dispose did not suppress finalization; it traces a warning and then
        /// releases with manual set to false.
        /// </summary>
        ~WinBioResource()
        {
            Trace.TraceWarning(this.ToString() + " leaked!");
            this.Dispose(false);
        }
    }
}
