/*
 * Holds the TLS names and the numeric command codes carried in each frame header of the
 * communication client.
 */
namespace CompCommunication
{
    public class CompCommHeader
    {

        public static string subject = "BelneZa";
        public static string RedirSubject = "TorrarioRedirector";

        public enum CompCommCommand
        {
            UserName = 1,
            UserSession = 2,
            UserSettings = 3,
            KeepAlive = 4,
            UserData = 5
        }
    }
}
