using Ancient.Economy;
using Xunit;

namespace Ancient.Tests
{
    public class RigProbe
    {
        [Fact]
        public void Probe()
        {
            using var rig = new Rig();
            Assert.Equal(10, rig.Gm.Wallet.Coins);
            var pile = Rig.Find<SackPile>();
            Assert.True(rig.Aim(pile), rig.Screen);
            rig.Key(UnityEngine.InputSystem.Key.E);
            Assert.True(rig.Gm.CarryingSack, rig.Screen);
        }
    }
}
