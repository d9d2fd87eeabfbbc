// Stand-in for the game's own data library (Halfling.Serialization): the error of a failed read.
namespace Halfling.Serialization {
  public class SerializationException : System.Exception {
    public SerializationException(string message) : base(message) { }
  }
}
