/*
 * Base for match objects. It holds the match data, and Close does nothing here.
 */
using Data;

namespace Matches
{
    public class MatchNetwork
    {
        public MatchDatum MatchDatum { get; set; }

        public virtual void Close()
        {
        }
    }
}
