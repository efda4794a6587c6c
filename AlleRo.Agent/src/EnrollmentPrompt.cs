/*
 * Asks for the enrollment code on the console. Setup feeds one line on standard input, and a
 * technician may type or paste it by hand; the code itself is never written back out.
 */
using System.Text.RegularExpressions;
namespace AlleRo.Agent;

public static class EnrollmentPrompt
{
  /// <summary>
  /// End of input or a blank line cancels with null. Other text that is not "qse_" plus 43 of
  /// A-Z, a-z, 0-9, "_" and "-" (the form Setup accepts) asks again.
  /// </summary>
  public static string? Read(TextReader input, TextWriter output)
  {
    while (true)
    {
      output.Write("Paste the enrollment code from AlleRo (Enter cancels): ");
      var code = input.ReadLine()?.Trim();
      if (string.IsNullOrEmpty(code)) return null;
      if (Regex.IsMatch(code, @"\Aqse_[A-Za-z0-9_-]{43}\z")) return code;
      output.WriteLine("That enrollment code is not complete. Paste the whole code beginning with qse_.");
    }
  }
}
