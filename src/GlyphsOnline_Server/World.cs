/*
 * Declares World, a type with only an empty parameterless constructor.
 */
using Infinite_Roleplay_Server.Extensions;
using Prime_Server;

namespace GlyphsOnline_Server
{
    class World
	{
        public World()
        {
        }
    }
}
