/*
 * A row or packed record: column or field names mapped to their values.
 */
using System;
using System.Collections.Generic;

namespace Utils
{
    public class Record : Dictionary<String, Object>
    {
    }
}
