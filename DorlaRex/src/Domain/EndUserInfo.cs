/*
 * Serializable carrier for an end user's username and IP address, both plain strings with no
 * checks; the parameterless constructor leaves them null until the setters fill them.
 */
using System;

namespace DorlaRex.Domain
{
    [Serializable()]
    public class EndUserInfo
    {
        private String username;
        private String ip;

        public EndUserInfo()
        {
        }

        public EndUserInfo(String username, String ip)
        {
            this.username = username;
            this.ip = ip;
        }

        public String getUsername()
        {
            return username;
        }

        public void setUsername(String username)
        {
            this.username = username;
        }

        public String getIp()
        {
            return ip;
        }

        public void setIp(String ip)
        {
            this.ip = ip;
        }

    }
}
