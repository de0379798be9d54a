/*
 * Declares an empty public class with no members or behavior.
 */
namespace WELVAVIA.X {
  public class ProblemReport {
  }
}
