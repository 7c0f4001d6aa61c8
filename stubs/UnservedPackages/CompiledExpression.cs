// Stand-in for the ExpressionEvaluator package, which is not served here: the expression is
// handed on to DynamicExpresso.
using DynamicExpresso;

namespace ExpressionEvaluator
{
    public class CompiledExpression
    {
        private readonly string expression;

        public CompiledExpression(string expression)
        {
            this.expression = expression;
        }

        public object Eval()
        {
            return new Interpreter().Eval(expression);
        }
    }
}
