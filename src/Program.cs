using System.Windows.Forms;

namespace TaskbarTails {
    /// <summary>
    /// Link, Number, Code and Story match the four kinds that Classify can return.
    /// </summary>
    internal enum Command { Feed, Bed, Guide, Exit, Close, Link, Number, Code, Story }
}
