/*
 * Enumerates Exchange releases with consecutive values 0 through 5, so a later release always has
 * the larger integer value.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.ZALVINEX.Utilities
{
    //
    // Description: Exchange server versions
    //--
    [Guid("C2A92FB6-5885-48a8-A808-429842142B76")]
    public enum ExchangeVersion
    {
        Exchange2003 = 0,
        Exchange2007 = 1,
        Exchange2010 = 2,
        Exchange2013 = 3,
        Exchange2016 = 4,
        Exchange2019 = 5
    };
}
