/*
 * Checks the beta gate: blocking follows the clock against the expiry cutoff until a persisted
 * flag forces it. It also checks that the ordinary build reports itself as not beta and carries
 * its fixed version string.
 */
using System;
using WinFreshPro.Core;
using Xunit;

namespace WinFreshPro.Tests
{
    public class EditionTests : TempHomeTest
    {
        [Fact]
        public void Beta_blocks_after_the_expiry_day_or_once_the_persisted_flag_is_set()
        {
            var s = Util.LoadSettings();
            Assert.False(s.BetaSuresiDoldu);
            // The expiry day itself is still usable.
            Assert.Equal(DateTime.Now > new DateTime(2027, 3, 31, 23, 59, 0), Beta.ShouldBlock(s));

            // Once saved, the flag blocks whatever the clock says. The finally block clears it so
            // other tests load an unblocked settings file.
            s.BetaSuresiDoldu = true;
            Util.SaveSettings(s);
            try
            {
                Assert.True(Beta.ShouldBlock(Util.LoadSettings()));
            }
            finally
            {
                s.BetaSuresiDoldu = false;
                Util.SaveSettings(s);
            }
        }

        // AppInfo.Edition reads App.CurrentLicense; App derives from WPF's Application, which Mono lacks.
        [Fact]
        public void Ordinary_build_is_not_beta_and_has_version_1_0_5()
        {
            Assert.False(Beta.IsBeta);
            Assert.Equal("1.0.5", AppInfo.Version);
        }
    }
}
