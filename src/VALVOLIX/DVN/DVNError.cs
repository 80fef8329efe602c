/*
 * Wraps a list of error messages and renders one per line; a null list reads as "Unknown error",
 * and ToString gives the same text.
 */
namespace VALVOLIX.DVN
{
    public class DVNError
    {
        public string[] Errors { get; }

        public DVNError(string[] errors)
        {
            Errors = errors;
        }

        public string ToReadable()
        {
            return Errors == null ? "Unknown error" : string.Join("\n", Errors);
        }

        public override string ToString()
        {
            return ToReadable();
        }
    }
}
