/*
 * Plain property bags for an API response's codes and text, and for a device identifier and its
 * type.
 */
using System;

namespace PririVik
{
    public class CommonApiResponse
    {
        public int response_code { get; set; }
        public int response_subcode { get; set; }
        public String response_text { get; set; }
    }

    public class Identifiers
    {
        public String identifier { get; set; } = null;
        public string devicetype { get; set; } = null;
    }
}
