/*
 * Explicit values: Undefined is 0 and String is 3.
 */
using System;

namespace RevLink
{
    public enum CustomParameterType
    {
        Undefined = 0,
        String = 3
    }
}
