/*
 * Writes errors, warnings and exceptions to standard error, each prefixed with its level in
 * brackets.
 */
using System;

namespace TaldeRia {
    public static class LogUtil {
        public static void Error(string msg) {
            Console.Error.WriteLine("[Error] " + msg);
        }

        public static void Warning(string msg) {
            Console.Error.WriteLine("[Warning] " + msg);
        }

        public static void Exception(Exception e) {
            Console.Error.WriteLine("[Exception] " + e);
        }
    }
}
