/*
 * Holds the license code that ConnectionService passes to Login.
 */
namespace PilotFilesListener
{
    internal class Constants
    {
        public static int LICENSE_CODE = 92;
    }
}
