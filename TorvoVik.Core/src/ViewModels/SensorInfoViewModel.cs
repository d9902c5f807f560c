/*
 * Holds a sensor's view model and a distance to it.
 */
using MvvmCross.Core.ViewModels;

namespace TorvoVik.Core.ViewModels
{
  public class SensorInfoViewModel : MvxViewModel
  {
    public SensorViewModel SensorViewModel { get; set; }
    public double DistanceTo { get; set; }
  }
}
