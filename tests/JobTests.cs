extern alias customer;
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObteRen.Remote.Tests
{
    public class JobTests
    {
        [Fact]
        public void C1_JoinsWithTheTechniciansCode()
        {
            using (var pair = Pair.Joined())
            {
                Assert.Equal("Mã: " + pair.Key, Ui.Text(pair.Customer, "keyLabel"));
                Assert.True(Ui.Run(() => Ui.Field<TextBox>(pair.Customer, "chatInput").Enabled));
            }
        }
    }
}
