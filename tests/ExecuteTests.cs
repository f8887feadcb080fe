using Xunit;

namespace Z.Expressions.Tests
{
    public class ExecuteTests
    {
        [Fact]
        public void Execute_GivesTheValueOfCode()
        {
            Assert.Equal(7, new EvalContext().Execute("1 + 2 * 3"));
            Assert.Equal(3, "x + y".Execute(new { x = 1, y = 2 }));
        }
    }
}
