namespace Seq.Tests;

public class SmokeTests
{
}
