/*
 * Beeps, ignoring any failure to do so, then raises the message on AppBus.
 */
namespace ValraDor.Modules {
    public static class Error {
        public static void SetError(string message) {
            try {
                System.Console.Beep();
            }
            catch {
            }

            AppBus.RaiseError(message);
        }
    }
}
