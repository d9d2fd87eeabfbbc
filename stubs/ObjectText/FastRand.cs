// Stand-in for the game's own data library (Halfling.Random): random numbers, seeded anew each run.
namespace Halfling.Random {
  public class FastRand {
    private readonly System.Random _random = new System.Random();

    public ulong UInt64() {
      var bytes = new byte[8];
      _random.NextBytes(bytes);
      return System.BitConverter.ToUInt64(bytes, 0);
    }
  }
}
