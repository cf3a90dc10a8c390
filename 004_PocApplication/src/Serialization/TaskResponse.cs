using PocApplication.DataObjects;
using System.Data.Common;
using System.Xml.Serialization;

namespace PocApplication.Serialization
{
}
