// Stand-in for UnityEngine's Debug log: writes to the console and keeps the lines for tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        static void Write(string kind, object message)
        {
            string line = kind + message;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public static void LogException(Exception e) => Write("Exception: ", e);
    }
}
