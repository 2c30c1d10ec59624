/*
 * Compares decimals within a tolerance and ints exactly under one of six relational conditions,
 * and renders a condition as text. On the decimal path, a difference within the precision counts
 * as a tie, which each condition settles before the plain comparison; the int path has no
 * tolerance. Two of the text methods go through the localization lookup T._, and the third returns
 * bare operators.
 */
using Utils.Localization;

namespace Utils
{
    public class FuzzyComparison
    {
        /// <summary>
        /// Passed to both comparison methods and all three text methods; a value outside the six
        /// named members makes each of them fall through to its default, false or "?".
        /// </summary>
        public enum Condition
        {
            EQ,
            GT,
            GE,
            LT,
            LE,
            NE
        }

        public static bool Equals                       (decimal lhs, decimal rhs, decimal prec = 0.009m) { return ConditionIsTrue(Condition.EQ, lhs, rhs, prec); }
        /// <summary>
        /// Ties are settled first: with the default precision 0.009, lhs 1.005 and rhs 1.000 differ
        /// by 0.005, so EQ is true, NE false, GT and LT false, and GE and LE true. Outside a tie
        /// the raw comparison decides. EQ and NE test the difference with &lt;= and &gt;, the other
        /// four with &lt; prec.
        /// </summary>
        public static bool ConditionIsTrue              (Condition condition, decimal lhs, decimal rhs, decimal prec = 0.009m)
        {
            switch(condition)
            {
                case Condition.NE: return System.Math.Abs(lhs - rhs)  > prec;
                case Condition.EQ: return System.Math.Abs(lhs - rhs) <= prec;
                case Condition.GT: if (System.Math.Abs(lhs - rhs) < prec) return false; return lhs >  rhs;
                case Condition.GE: if (System.Math.Abs(lhs - rhs) < prec) return true; return lhs >= rhs;
                case Condition.LT: if (System.Math.Abs(lhs - rhs) < prec) return false; return lhs <  rhs;
                case Condition.LE: if (System.Math.Abs(lhs - rhs) < prec) return true; return lhs <= rhs;
            }
            return false;
        }
        public static bool ConditionIsTrue_Exactly      (Condition condition, int lhs, int rhs)
        {
            switch(condition)
            {
                case Condition.NE: return lhs != rhs;
                case Condition.EQ: return lhs == rhs;
                case Condition.GT: return lhs >  rhs;
                case Condition.GE: return lhs >= rhs;
                case Condition.LT: return lhs <  rhs;
                case Condition.LE: return lhs <= rhs;
            }
            return false;
        }

        public static string GetConditionText           (Condition cond)
        {
            switch (cond)
            {
                case Condition.NE: return T._("not equal to (!=)");
                case Condition.EQ: return T._("equal to (=)");
                case Condition.GT: return T._("greater than (>)");
                case Condition.GE: return T._("greater than or equal to (⩾)");
                case Condition.LT: return T._("less than (<)");
                case Condition.LE: return T._("less than or equal to (⩽)");
            }
            return "?";
        }
        public static string GetShortConditionText      (Condition cond)
        {
            switch (cond)
            {
                case Condition.NE: return T._("not equal to");
                case Condition.EQ: return T._("equal to");
                case Condition.GT: return T._("greater than");
                case Condition.GE: return T._("greater than or equal to");
                case Condition.LT: return T._("less than");
                case Condition.LE: return T._("less than or equal to");
            }
            return "?";
        }
        /// <summary>
        /// Returns plain ASCII operators without localization, so "&gt;=" and "&lt;=" differ from
        /// the symbols used in the longer texts.
        /// </summary>
        public static string GetShortestConditionText      (Condition cond)
        {
            switch (cond)
            {
                case Condition.NE: return "!=";
                case Condition.EQ: return "=";
                case Condition.GT: return ">";
                case Condition.GE: return ">=";
                case Condition.LT: return "<";
                case Condition.LE: return "<=";
            }
            return "?";
        }
    }
}
