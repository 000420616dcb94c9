/*
 * Marker exception with no custom message, data or extra members.
 */
using System;

namespace DalvaNex.Client.Exceptions
{
    public class NoNetworkConnectionException: Exception
    {
        public NoNetworkConnectionException() 
        {         
        }
    }
}
