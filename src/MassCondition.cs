/*
 * Holds one node of a condition tree and turns it into C text. AND and OR nodes join the expr of
 * their lhs and rhs children, while comparisons use the lhstr and rhstr strings, so children must
 * be built before their parent. For example, GT with lhstr "s->V" and rhstr "3" gives "(s->V >
 * 3)", and an AND over two such nodes wraps both in one more pair of parentheses.
 */
namespace MassGen
{
    public class MassCondition
    {
        public enum OTYPE
        {
            AND, OR,
            GT, GE, EQ, LT, LE
        }

        public MassCondition()
        {
            lhs = null;
            rhs = null;
        }

        public void BuildExpression()
        {
            switch (optype)
            {
                case OTYPE.AND:
                    expr = "(" + lhs.expr + " && " + rhs.expr + ")";
                    break;
                case OTYPE.OR:
                    expr = "(" + lhs.expr + " || " + rhs.expr + ")";
                    break;
                case OTYPE.GT:
                    expr = "(" + lhstr + " > " + rhstr + ")";
                    break;
                case OTYPE.GE:
                    expr = "(" + lhstr + " >= " + rhstr + ")";
                    break;
                case OTYPE.EQ:
                    expr = "(" + lhstr + " == " + rhstr + ")";
                    break;
                case OTYPE.LT:
                    expr = "(" + lhstr + " < " + rhstr + ")";
                    break;
                case OTYPE.LE:
                    expr = "(" + lhstr + " <= " + rhstr + ")";
                    break;
                default:
                    break;
            }
        }

        public OTYPE optype;
        public MassCondition lhs; // if lhs is not a MassCondition object, lhs is null
        public MassCondition rhs;

        public string lhstr; // not null if lhs is not a MassCondition object
        public string rhstr;

        public string expr;
    }
}
