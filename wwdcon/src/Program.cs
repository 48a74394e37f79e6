/*
 * Builds an Engine from the command-line arguments, runs it to completion, then disposes it.
 */
using System.Windows.Forms;
using FendaLin.Basic;

namespace wwdcon
{
  class Program
  {
    static void Main(string[] args)
    {
      using (Engine engine = new Engine(args))
      {
        engine.Run();
      }
    }
  }
}
