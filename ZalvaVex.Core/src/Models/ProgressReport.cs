/*
 * Carries a status text and a progress value against its maximum.
 */
namespace ZalvaVex.Core.Models
{
    public class ProgressReport
    {
        public string Status { get; set; }
        public double MaxValue { get; set; }
        public double CurrentValue { get; set; }
        public double PercentComplete
        {
            get
            {
                // Gives a ratio from 0 to 1, e.g. 25/100 = 0.25.
                return CurrentValue / MaxValue;
            }
        }
    }
}
