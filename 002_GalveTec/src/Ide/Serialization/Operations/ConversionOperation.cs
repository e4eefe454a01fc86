/*
 * Declares an empty class that has no members, fields or behaviour.
 */
namespace GalveTec.Ide.Serialization.Operations
{
  public class ConversionOperation
  {
  }
}
