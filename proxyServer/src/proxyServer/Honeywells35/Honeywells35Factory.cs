/*
 * Builds the Honeywell S35 subsystem objects and one shared facade. The subsystem Create methods
 * return a new instance on every call. CreateFacade returns a single Lazy-held facade built on
 * first use, and that facade's constructor calls the subsystem creators in turn. Cleanup quits the
 * SDK through that facade only if it has already been built.
 */
using System;

namespace proxyServer.Honeywells35
{
    public static class Honeywells35Factory
    {
        /// <summary>
        /// Lazy with only a factory delegate uses its thread-safe default mode, so concurrent first
        /// calls to CreateFacade still build just one facade.
        /// </summary>
        private static readonly Lazy<Honeywells35Facade> _facade = new Lazy<Honeywells35Facade>(() => new Honeywells35Facade());

        public static Honeywells35Facade CreateFacade()
        {
            return _facade.Value;
        }

        public static Interfaces.IHoneywells35Device CreateDevice()
        {
            return new Implementations.Honeywells35Device();
        }

        public static Interfaces.IHoneywells35Streaming CreateStreaming()
        {
            return new Implementations.Honeywells35Streaming();
        }

        public static Interfaces.IHoneywells35Playback CreatePlayback()
        {
            return new Implementations.Honeywells35Playback();
        }

        public static Interfaces.IHoneywells35PTZ CreatePTZ()
        {
            return new Implementations.Honeywells35PTZ();
        }

        public static Interfaces.IHoneywells35Audio CreateAudio()
        {
            return new Implementations.Honeywells35Audio();
        }

        public static void Cleanup()
        {
            // Checking IsValueCreated keeps Cleanup from building a facade only to shut it down.
            if (_facade.IsValueCreated)
            {
                _facade.Value.Cleanup();
            }
        }
    }
}
