/*
 * Shared numeric mass-difference constants and one static Tag instance reused wherever
 * hydrogen-deuterium exchange is tagged.
 */
using SelvaTor.Core.Domain;

namespace HXApp.Core
{
  public class Constants
  {
    public const double MassDifferenceForH2 = 1.0062775;
    public const double MassDifferenceForC13 = 1.0033554;
    public const double AverageMassOfDeuteriumHydrogenDifference = 1.005162;

    public static readonly Tag HydrogenDeuteriumExchangeTag = new Tag("Hydrogen-Deuterium Exchange");

  }
}
