/*
 * Routes log text: debug messages are discarded, info goes to stdout, errors to stderr.
 */
using System;

public static class Log{
    public static void Dbg(string msg) {
    }
    public static void Info(string msg){
        Console.Out.WriteLine(msg);
    }
    public static void Err (string msg){
        Console.Error.WriteLine(msg);
    }
}
