/*
 * Declares an exception type with the three standard constructors, passing message and inner
 * exception to Exception unchanged.
 */
using System;

#nullable disable
namespace DentalProcessors
{
  public class IncisalNeedleDoesNotConvergeException : Exception
  {
    public IncisalNeedleDoesNotConvergeException(string message, Exception inner)
      : base(message, inner)
    {
    }

    public IncisalNeedleDoesNotConvergeException(string message)
      : base(message)
    {
    }

    public IncisalNeedleDoesNotConvergeException()
    {
    }
  }
}
