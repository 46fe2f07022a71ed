/*
 * Defines an exception that passes only a message to its base.
 */
using System;

namespace Snowflake
{
    public class InvalidSystemClock : Exception
    {
        public InvalidSystemClock(string message) : base(message)
        {

        }
    }
}
