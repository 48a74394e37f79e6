/*
 * Declares an empty chart base class with no members.
 */
namespace KSClientDAO.Charts
{
  public class ChartBase
  {

  }
}
