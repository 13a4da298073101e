using System;
using VALTELIN.ViewModels;
using Xunit;

namespace VALTELIN.Tests
{
    /// <summary>The export range of 004's export tab.</summary>
    public class SaveViewModelTests
    {
        [Fact]
        public void ExportRange_StartNeverAfterEnd_BothWithinMinMax()
        {
            var min = new DateTime(2024, 5, 6, 10, 0, 0);
            var max = min.AddMinutes(10);
            using var save = new SaveViewModel();

            save.SetSaveRange(min, max);
            Assert.Equal((min, max), (save.Start.Value, save.End.Value));
            Assert.True(save.IsValid);

            // Each end stays within Min..Max.
            save.UpdateStart(min.AddMinutes(-1));
            save.UpdateEnd(max.AddMinutes(1));
            Assert.Equal((min, max), (save.Start.Value, save.End.Value));

            // The start never passes the end; each bounds the other.
            save.UpdateEnd(min.AddMinutes(4));
            save.UpdateStart(min.AddMinutes(5));
            Assert.Equal(min.AddMinutes(4), save.Start.Value);
            Assert.Equal((min, min.AddMinutes(4), min.AddMinutes(4), max), (save.MinStart.Value, save.MaxStart.Value, save.MinEnd.Value, save.MaxEnd.Value));
            Assert.True(save.IsValid);

            // Values set from the view are held but make the range invalid.
            save.End.Value = min.AddMinutes(1);
            Assert.False(save.IsValid);
            save.End.Value = max.AddMinutes(1);
            Assert.False(save.IsValid);
            save.End.Value = max;
            save.Start.Value = min.AddMinutes(-1);
            Assert.False(save.IsValid);
        }
    }
}
