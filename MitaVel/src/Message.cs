/*
 * Data holder that extends KSEntity with a message's server id and name, read flag, paused flag
 * and a DateTime value.
 */
using System;


namespace MitaVel
{
    public class Message : KSEntity
    {
        public int Server_ID { get; set; } = 0;

        public string ServerName { get; set; }

        public Boolean Read { get; set; }

        public DateTime Upsize_TS { get; set; }

        public Boolean IsServerPaused { get; set; }
    }
}
