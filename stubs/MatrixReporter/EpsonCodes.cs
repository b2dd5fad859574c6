// Stand-in for MatrixReporter's EpsonCodes: the ESC/P control sequences the print jobs use.
namespace MatrixReporter
{
    public class EpsonCodes
    {
        public string Reset { get { return "\x1B@"; } }
        public string Normal { get { return "\x1B!\0"; } }
        public string Cpi12 { get { return "\x1BM"; } }
        public string CondensedOn { get { return "\x0F"; } }
        public string CondensedOff { get { return "\x12"; } }
        public string LinesInch6 { get { return "\x1B" + "2"; } }
        public string LinesInch8 { get { return "\x1B" + "0"; } }
    }
}
