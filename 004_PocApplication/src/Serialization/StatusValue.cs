/*
 * Lists three lowercase status values: success, fail and error.
 */
using System.Xml.Serialization;

namespace PocApplication.Serialization
{
    public enum StatusValue
    {
        success
        , fail
        , error
    }
}
