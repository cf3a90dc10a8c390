/*
 * Base of the object, array and property definitions. FromXML reads the part of a restapi.xml
 * <get>/<post> (or of a nested <object>/<array>) that RestInterfaceDefinition leaves to it:
 *   <objectclass>, <table>, <sql>,
 *   <pathparam name="var">@p</pathparam>     path variable, request body name, USER_ID or USER_PERSON_ID
 *   <queryparam name="key">@p</queryparam>   query-string key
 *   <parentparam name="prop">@p</parentparam> property of the parent object
 *   <property name="x" index="0" direct="true"/>, <object name="x">, <array name="x">
 * Without <property> elements every column of the row is mapped; mapvalue="true" writes the
 * object as its value.
 */
using System.Linq;
using System.Xml.Linq;

namespace SQLite2Json
{
    public abstract class SQLite2JsonDefinition
    {
        public string ObjectClass { get; set; }

        protected SQLite2JsonDefinition() { }

        protected SQLite2JsonDefinition(SQLite2JsonDefinition parent) { }

        public static SQLite2JsonObjectDefinition FromXML(XElement element, SQLite2JsonDefinition parent, bool isArray)
        {
            var def = isArray ? new SQLite2JsonArrayDefinition(parent) : new SQLite2JsonObjectDefinition(parent);
            def.ObjectClass = (string)element.Element("objectclass");
            def.Table = (string)element.Element("table");
            def.Sql = (string)element.Element("sql");
            def.MapToValue = (string)element.Attribute("mapvalue") == "true";
            def.MapAllSqlToObject = !element.Elements("property").Any();
            foreach (var p in element.Elements("pathparam"))
            {
                def.PathVariableParameters[(string)p.Attribute("name")] = p.Value;
            }
            foreach (var p in element.Elements("queryparam"))
            {
                def.QueryStringParameters.Add((string)p.Attribute("name"));
                def.PathVariableParameters[(string)p.Attribute("name")] = p.Value;
            }
            foreach (var p in element.Elements("parentparam"))
            {
                def.ParentObjectParameters[(string)p.Attribute("name")] = p.Value;
            }
            foreach (var child in element.Elements())
            {
                var name = (string)child.Attribute("name");
                if (child.Name == "property")
                {
                    def[name] = new SQLite2JsonPropertyDefinition(def) { Index = (int)child.Attribute("index"), DirectMapping = (string)child.Attribute("direct") == "true" };
                }
                else if (child.Name == "object" || child.Name == "array")
                {
                    def[name] = FromXML(child, def, child.Name == "array");
                }
            }
            return def;
        }
    }
}
