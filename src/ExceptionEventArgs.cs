/*
 * Wraps an exception caught in Updater's checking loop so the Exception event can hand it to
 * subscribers.
 */
using System;

namespace UpdateLib {
    public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);

    public class ExceptionEventArgs : EventArgs {
        private readonly Exception exception;

        public ExceptionEventArgs(Exception exception) {
            this.exception = exception;
        }

        public Exception Exception {
            get {
                return exception;
            }
        }
    }
}
