// Stand-in for the maker's ACL framework, written from its callers: writes each line with its level
// to standard error.
namespace ACL.Logging
{
    public static class Log
    {
        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTimeOffset.Now:O} {level} {message}");
        }
    }
}
