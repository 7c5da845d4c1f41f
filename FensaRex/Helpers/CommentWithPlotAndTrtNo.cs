/*
 * Builds a check-in comment from plot number, trtNo and comment, each prefixed by P, T or C and
 * skipped when empty.
 */
namespace FensaRex.Helpers
{
    public static class CommentWithPlotAndTrtNo
    {
        public static string GetModifiedCheckInComment(this string comment, string plotNo, string trtNo)
        {
            plotNo = plotNo != string.Empty ? string.Format("P{0}; ", plotNo) : string.Empty;
            trtNo = trtNo != string.Empty ? string.Format("T{0}; ", trtNo) : string.Empty;
            comment = comment != string.Empty ? string.Format("C{0}", comment) : string.Empty;
            // Example: plot "4", trtNo "" and comment "ok" give "P4; Cok". A null part is not
            // equal to string.Empty and so yields a bare prefix such as "P; ".
            return plotNo + trtNo + comment;
        }
    }
}
