/*
 * Renders an exception as its full ToString text.
 */
using System;

namespace VallaLio.Seed.Helper
{
    public static class ExceptionHelper
    {
        public static string AsText(Exception ex) => ex.ToString();
    }
}
