using System.Drawing;
using Xunit;

namespace UipBase.Tests
{
	public class SmokeTest
	{
		[Fact]
		public void ClickSelects()
		{
			using var host = new TestHost();
			var a = host.Add("A", new Rectangle(10, 10, 50, 50));
			var b = host.Add("B", new Rectangle(100, 10, 50, 50), host.Var("Speed"));
			host.Click(30, 30);
			Assert.True(a.IsSelected());
			host.Click(120, 30);
			Assert.False(a.IsSelected());
			Assert.True(b.IsSelected());
			host.Drag(5, 5, 200, 100);
			Assert.Equal(2, host.Layout.Selection.Count);
		}
	}
}
