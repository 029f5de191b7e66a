/*
 * Two kinds of expiry: by date and time, or by number of uses.
 */
using System;

namespace TaldeFen
{
    public enum ExpireMode
    {
        DateTime,       //使用时间类型
        NumberOfUse,    //使用次数类型
    }
}
