// Stand-in for the programmer framework's logger (DataIO.Logger): each line goes to standard output,
// prefixed with the name of the class that asked for the logger.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DataIO.Logger;

public class DAIOLogger {
    private readonly string _name;

    public DAIOLogger(string name) {
        _name = name;
    }

    public void Info(string format, params object[] args) {
        Console.WriteLine("{0} {1}", _name, string.Format(format, args));
    }
}

public static class DAIOLogManager {
    /// <summary>
    /// Names the logger after the class whose (static) initializer calls this.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DAIOLogger GetCurrentClassLogger() {
        return new DAIOLogger(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "?");
    }
}
