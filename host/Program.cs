using System;

// The start: stands where the engine and its scene files would be (see README).
public static class Program
{
	public static int Main(string[] args)
	{
		Console.WriteLine("host: the game does not build yet; see README.");
		return 0;
	}
}
