/*
 * Holds a received command: its id, name and string arguments.
 */
using System;

namespace syvatia
{
    class IncommingCommand
    {
        public String id { get; set; }
        public String command { get; set; }
        public String[] args { get; set; }
    }
}
