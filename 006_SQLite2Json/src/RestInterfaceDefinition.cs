/*
 * Loads REST endpoint definitions from an XML stream and answers requests by matching a resource
 * string to one of them and running its SQL through an ISQLite2JsonDb. FromXml fills two maps, for
 * GET and POST, from resource templates to query definitions, plus one map of flags per
 * definition. ProcessResource asks GetDefinitionForResource for a match; that call claims the
 * shared definition in objectsInUse and writes path, user and query values into its parameters
 * through SetParameters. ProcessResource then expands comma lists and request bodies into the SQL
 * text, runs the query and shapes the JSON. In its finally block it releases the claim and
 * restores the SQL, so the next request starts from the template text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Utilities;

namespace SQLite2Json
{
    //This is the class that defines a collection of service endpoints
    public class RestInterfaceDefinition
    {
        /// <summary>
        /// Resource templates for GET requests, each mapped to the query definition that serves it;
        /// ResourceDefinition has no equality override here, so every parsed entry is its own key.
        /// </summary>
        private Dictionary<ResourceDefinition, SQLite2JsonObjectDefinition> gets = new Dictionary<ResourceDefinition, SQLite2JsonObjectDefinition>();

        private Dictionary<ResourceDefinition, SQLite2JsonObjectDefinition> posts = new Dictionary<ResourceDefinition, SQLite2JsonObjectDefinition>();

        /// <summary>
        /// Per-definition flags shared by both the GET and POST maps, filled in step with them by
        /// ProcessXmlNodeForRestDef.
        /// </summary>
        private Dictionary<SQLite2JsonObjectDefinition, RestAttributes> attributes = new Dictionary<SQLite2JsonObjectDefinition, RestAttributes>();

        /// <summary>
        /// Claim set: a definition is present while one request is filling and running it, because
        /// its Sql and SqlParameters are mutated per request. GetDefinitionForResource adds the
        /// entry and ProcessResource removes it.
        /// </summary>
        private ConcurrentDictionary<SQLite2JsonObjectDefinition, object> objectsInUse = new ConcurrentDictionary<SQLite2JsonObjectDefinition, object>();

        /// <summary>
        /// The person id of the logged in user
        /// </summary>
        public long? UsersPersonId { get; set; }

        /// <summary>
        /// The user id of the logged in user
        /// </summary>
        public long? UsersUserId { get; set; }

        /// <summary>
        /// Text of the first minimumclient element, or null when the XML has none.
        /// </summary>
        public string MinimumVersion { get; private set; }

        /// <summary>
        /// Collection of resource paths that this definition supports for Get requests
        /// </summary>
        public IEnumerable<ResourceDefinition> GetDefinitions
        {
            get
            {
                // Returns the dictionary's live key view, not a copy.
                return gets.Keys;
            }
        }

        /// <summary>
        /// Collection of resource paths that this definition supports for Post requests
        /// </summary>
        public IEnumerable<ResourceDefinition> PostDefinitions
        {
            get
            {
                return posts.Keys;
            }
        }
        /// <summary>
        /// Create an empty instance
        /// </summary>
        private RestInterfaceDefinition()
        {
            // Both ids start null; SetParameters copies whatever they hold at match time into the
            // USER_PERSON_ID and USER_ID parameters.
            this.UsersPersonId = null;
            this.UsersUserId = null;
        }

        /// <summary>
        /// Process a rest resource request against this definition
        /// </summary>
        public async Task<ProcessRestResourceResult> ProcessResource(string resource, string valueIn, bool isPost, ISQLite2JsonDb db)
        {
            // Looks up the matching definition, which comes back already claimed with its
            // parameters set. It then expands lists and the request body, runs the query, and
            // returns an array or a single object. A result with no match, Queue or UseServer
            // returns without running any SQL.
            RestAttributes atts = null;
            var result = new ProcessRestResourceResult();
            SQLite2JsonObjectDefinition definition;
            if (isPost)
            {
                definition = GetDefinitionForResource(resource, posts);
            }
            else
            {
                definition = GetDefinitionForResource(resource, gets);
            }
            if (definition == null)
            {
                // No definition was claimed, so there is nothing to release and the finally block
                // is bypassed.
                return result;
            }
            // Saved before any list expansion rewrites the SQL, so the finally block can put the
            // template text back for the next request.
            string originalSql = definition.Sql;
            if (definition.QueryStringParameters != null && definition.QueryStringParameters.Count() > 0)
            {
                //These need updated
                ProcessQueryStringParameters(definition);
            }
            try
            {
                // The claim is already held here, so the early returns for Queue and UseServer
                // still pass through the finally block that releases it.
                atts = attributes[definition];
                if (atts.Queue)
                {
                    result.Queue = true;
                    return result;
                }
                else if(atts.UseServer)
                {
                    result.UseServer = true;
                    return result;
                }

                //Do any body updates
                if(atts.RequestBodyName != null)
                {
                    // The body name is mapped to its SQL parameter name; the indexer throws if the
                    // definition has no such mapping.
                    var paramName = definition.PathVariableParameters[atts.RequestBodyName];
                    var json = Newtonsoft.Json.Linq.JToken.Parse(valueIn);
                    // A JSON object is neither JArray nor JValue, so it sets no parameter.
                    if(json is JArray)
                    {
                        var jarray = json as JArray;
                        var paramList = new List<string>();
                        // Numbering of the generated names starts here and goes up by one for each
                        // element. For paramName "@ids" and body ["a", 2], it sets "@ids5432" =
                        // "a" and "@ids5433" = 2L.
                        int i = 5432;
                        foreach(var x in jarray.Children())
                        {
                            paramList.Add(paramName + i.ToString());
                            // Strings, integers and floats are stored as string, long and double;
                            // any other token type goes in as a plain object.
                            if(x.Type == JTokenType.String)
                            {
                                definition.SqlParameters[paramName + i.ToString()] = x.ToObject<string>();
                            }
                            else if(x.Type == JTokenType.Integer)
                            {
                                definition.SqlParameters[paramName + i.ToString()] = x.ToObject<long>();
                            }
                            else if(x.Type == JTokenType.Float)
                            {
                                definition.SqlParameters[paramName + i.ToString()] = x.ToObject<double>();
                            }
                            else
                            {
                                definition.SqlParameters[paramName + i.ToString()] = x.ToObject<object>();
                            }
                            i++;
                        }
                        string paramString = String.Join(", ", paramList.ToArray());
                        // With the example above, "IN (@ids)" becomes "IN (@ids5432, @ids5433)".
                        // The \b keeps a longer name such as "@idsAll" from being rewritten. The
                        // evaluator's return is inserted as written, so no replacement-pattern
                        // syntax applies. An empty array replaces the name with an empty string.
                        definition.Sql = Regex.Replace(definition.Sql, Regex.Escape(paramName) + @"\b", m => paramString);
                    }
                    else if(json is JValue)
                    {
                        // A single value binds straight to the mapped name, and the SQL text is
                        // left unchanged.
                        if(json.Type == JTokenType.String)
                        {
                            definition.SqlParameters[paramName] = json.ToObject<string>();
                        }
                        else if(json.Type == JTokenType.Integer)
                        {
                            definition.SqlParameters[paramName] = json.ToObject<long>();
                        }
                        else if(json.Type == JTokenType.Float)
                        {
                            definition.SqlParameters[paramName] = json.ToObject<double>();
                        }
                        else
                        {
                            definition.SqlParameters[paramName] = json.ToObject<object>();
                        }
                    }
                    
                }

                // The query runs against the definition as mutated above.
                var list = await db.ExecuteQuery(definition);
                if (atts.IsArray)
                {
                    result.Json = new Newtonsoft.Json.Linq.JArray();
                    foreach (var item in list)
                    {
                        ((JArray)result.Json).Add(item.ToJObject());
                    }
                }
                else
                {
                    // Only the first row is used; any further rows are dropped.
                    result.Json = list.FirstOrDefault().ToJObject();
                }
                // Set only when the query and JSON shaping finish without throwing.
                result.Success = true;
            }
            finally
            {
                object ob;
                // Releases the claim taken in GetDefinitionForResource, retrying every 5 ms until
                // the removal succeeds. Until this runs, other requests for the same definition
                // keep waiting.
                while (!objectsInUse.TryRemove(definition, out ob))
                {
                    await Task.Delay(5);
                }
                // Undoes list and body expansions. SqlParameters are left as they are, because
                // SetParameters clears them on the next match.
                definition.Sql = originalSql;
            }
            return result;
        }

        /// <summary>
        /// Turns comma-separated query values into parameter lists. Query values arrive as strings
        /// from SetParameters; a value with no comma, or a name that has no mapping or no value, is
        /// left untouched.
        /// </summary>
        private static void ProcessQueryStringParameters(SQLite2JsonObjectDefinition definition)
        {
            //We need to get the input parameter names so we can update them to lists if they are not already
            int i = 1020;
            // The counter is shared by every query parameter in this call, so generated names for
            // different parameters do not collide.
            foreach (var queryString in definition.QueryStringParameters)
            {
                string sqlParameterName;
                object val;
                if (definition.PathVariableParameters.TryGetValue(queryString, out sqlParameterName)
                    && definition.SqlParameters.TryGetValue(sqlParameterName, out val))
                {
                    //If the input value is singular then convert it to multiple and update the parameters
                    var valString = val as String;
                    if (valString != null && valString.Contains(','))
                    {
                        // Empty pieces are dropped: "1,,2" yields two items. Each piece is
                        // trimmed, then stored as long if it parses and as string otherwise.
                        var pieces = valString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        var newList = new List<string>();
                        foreach (var s in pieces)
                        {
                            var newName = sqlParameterName + i.ToString();
                            newList.Add(newName);
                            long num;
                            if (long.TryParse(s.Trim(), out num))
                            {
                                definition.SqlParameters[newName] = num;
                            }
                            else
                            {
                                definition.SqlParameters[newName] = s.Trim();
                            }
                            i++;
                        }
                        var joined = String.Join(", ", newList.ToArray());
                        // A plain text replace with no word boundary. For "@tag" = "1, x" it sets
                        // "@tag1020" = 1L and "@tag1021" = "x", and turns "@tag" into "@tag1020,
                        // @tag1021". The original "@tag" entry stays in SqlParameters.
                        definition.Sql = definition.Sql.Replace(sqlParameterName, joined);
                    }
                }
            }
        }

        /// <summary>
        /// Create a RestInterfaceDefinition from an xml stream
        /// </summary>
        public static RestInterfaceDefinition FromXml(Stream xml)
        {
            var result = new RestInterfaceDefinition();
            // The document root must be a restdef element; only its direct get, post and
            // minimumclient children are read.
            XElement root = XDocument.Load(xml).Element("restdef");
            var getEls = from x in root.Elements()
                         where x.Name == "get"
                         select x;
            var postEls = from x in root.Elements()
                          where x.Name == "post"
                          select x;
            var minEl = from x in root.Elements()
                        where x.Name == "minimumclient"
                        select x;
            foreach (var get in getEls)
            {
                // GET and POST entries both add to the one attributes map, keyed by their
                // definition objects.
                ProcessXmlNodeForRestDef(get, result.gets, result.attributes);
            }
            foreach (var post in postEls)
            {
                ProcessXmlNodeForRestDef(post, result.posts, result.attributes);
            }
            result.MinimumVersion = (from n in minEl
                                     select n.Value).FirstOrDefault();

            return result;
        }

        /// <summary>
        /// Static function to process XElement objects into mappings on this interface definition
        /// </summary>
        /// <param name="element">The XML node from which to parse the definition</param>
        /// <param name="definitions">The mapping of resource definitions to SQLite2JsonObjectDefinition objects</param>
        /// <param name="attributes">The attributes to look up for a given SQLite2JsonObjectDefinition object</param>
        private static void ProcessXmlNodeForRestDef(XElement element, Dictionary<ResourceDefinition, SQLite2JsonObjectDefinition> definitions, Dictionary<SQLite2JsonObjectDefinition, RestAttributes> attributes)
        {
            // Every get or post element needs a resource child; without one, reading Value from
            // the null result throws.
            string resource = element.Element("resource").Value;
            // Each flag is true only when its attribute text is exactly "true". A missing
            // attribute gives no item, so FirstOrDefault returns false.
            bool isUpdate = (from x in element.Attributes()
                             where x.Name == "isupdate"
                             select x.Value == "true").FirstOrDefault();
            bool expectResponse = (from x in element.Attributes()
                                   where x.Name == "createResponse"
                                   select x.Value == "true").FirstOrDefault();
            bool generateId = (from x in element.Attributes()
                                   where x.Name == "generateid"
                                   select x.Value == "true").FirstOrDefault();
            bool isArray = (from x in element.Attributes()
                            where x.Name == "isarray"
                            select x.Value == "true").FirstOrDefault();
            bool useServer = (from x in element.Attributes()
                              where x.Name == "useserver"
                              select x.Value == "true").FirstOrDefault();
            bool queue = (from x in element.Attributes()
                          where x.Name == "queue"
                          select x.Value == "true").FirstOrDefault();

            var requestBody = element.Element("requestbody");
            string requestBodyName = null;
            // requestbody is optional, but when it is present it must contain a name element.
            if(requestBody != null)
            {
                requestBodyName = requestBody.Element("name").Value;
            }

            var queryValues = GetPathVariables(element);

            // The resulting definition's QueryStringParameters become the template's QueryValues,
            // which GetDefinitionForResource matches against the request's query keys.
            var definition = SQLite2JsonDefinition.FromXML(element, null, isArray);
            var rd = new ResourceDefinition()
            {
                PathVariables = queryValues,
                Url = resource,
                QueryValues = definition.QueryStringParameters
            };
            // Add throws on a duplicate key. The ResourceDefinition is new for each element, so
            // only a repeated definition key in the attributes map could fail.
            definitions.Add(rd, definition);
            var att = new RestAttributes();
            att.IsArray = isArray;
            att.UseServer = useServer;
            att.Queue = queue;
            att.GenerateId = generateId;
            att.RequestBodyName = requestBodyName;
            attributes.Add(definition, att);
        }

        /// <summary>
        /// Find the SQLite2JsonObjectDefinition object for the given resource string
        /// </summary>
        private SQLite2JsonObjectDefinition GetDefinitionForResource(string resource, Dictionary<ResourceDefinition, SQLite2JsonObjectDefinition> descriptions)
        {
            // Returns the first template that matches and claims it. The first segment must equal
            // the request's exactly. The second may be a {variable} but then needs a request
            // segment. Segments three to six must be equal or be a variable, which also matches a
            // missing segment. Unless UseServer is set, the query key sets must match too. Returns
            // null when nothing matches.
            string baseResource;
            string first, second, third, fourth, fifth, sixth;
            Dictionary<string, string> queryValues;
            ParseResourceString(resource, out baseResource, out first, out second, out third, out fourth, out fifth, out sixth, out queryValues);
            foreach (var d in descriptions)
            {
                string newUrl = d.Key.Url;
                var firstResource = newUrl.FirstPart();
                if (firstResource != first)
                    continue;

                var secondResource = newUrl.SecondPart();
                // A template segment is a variable when it starts with "{"; the name used later
                // drops its first and last characters.
                bool isvariable = secondResource != null && secondResource.StartsWith("{");
                if (!isvariable && secondResource != second)
                    continue;
                // Only the second position demands a real request segment for a variable. Later
                // variable positions accept a missing segment, whose value stays null.
                if (isvariable && second == null)
                    continue;

                var thirdResource = newUrl.ThirdPart();
                bool isvariable_third = thirdResource != null && thirdResource.StartsWith("{");
                if (!isvariable_third && thirdResource != third)
                    continue;

                var fourthResource = newUrl.FourthPart();
                bool isvariable_fourth = fourthResource != null && fourthResource.StartsWith("{");
                if (!isvariable_fourth && fourthResource != fourth)
                    continue;

                var fifthResource = newUrl.FifthPart();
                bool isvariable_fifth = fifthResource != null && fifthResource.StartsWith("{");
                if (!isvariable_fifth && fifthResource != fifth)
                    continue;

                var sixthResource = newUrl.SixthPart();
                bool isvariable_six = sixthResource != null && sixthResource.StartsWith("{");
                if (!isvariable_six && sixthResource != sixth)
                    continue;

                var definition = d.Value;
                // The check needs equal counts plus every request key in the template set, so the
                // key sets must be equal. Template {a,b} matches "?a=1&b=2" but not "?a=1" or
                // "?a=1&c=2".
                if (!attributes[definition].UseServer) //server resources don't need to match with URL
                {
                    var keySet = d.Key.QueryValues;

                    if (keySet.Count != queryValues.Count)
                        continue;

                    if (!queryValues.Keys.All(keySet.Contains))
                        continue;
                }
                //we need to check whether this is in use
                while (this.objectsInUse.ContainsKey(definition) || !objectsInUse.TryAdd(definition, definition))
                {
                    Task.WaitAll(Task.Delay(50));
                }

                string id1, id2, id3, id4, id5;
                object value1, value2, value3, value4, value5;
                id1 = id2 = id3 = id4 = id5 = null;
                value1 = value2 = value3 = value4 = value5 = null;
                if (isvariable)
                {
                    // For template segment "{id}" and request segment "42", id1 = "id" and value1
                    // = 42L; a segment such as "abc" stays a string.
                    id1 = secondResource.Substring(1, secondResource.Length - 2);
                    long num;
                    if (Int64.TryParse(second, out num))
                    {
                        value1 = num;
                    }
                    else
                    {
                        value1 = second;
                    }
                }
                if (isvariable_third)
                {
                    id2 = thirdResource.Substring(1, thirdResource.Length - 2);
                    long num;
                    if (Int64.TryParse(third, out num))
                    {
                        value2 = num;
                    }
                    else
                    {
                        value2 = third;
                    }
                }
                if (isvariable_fourth)
                {
                    id3 = fourthResource.Substring(1, fourthResource.Length - 2);
                    long num;
                    if (Int64.TryParse(fourth, out num))
                    {
                        value3 = num;
                    }
                    else
                    {
                        value3 = fourth;
                    }
                }
                if (isvariable_fifth)
                {
                    id4 = fifthResource.Substring(1, fifthResource.Length - 2);
                    long num;
                    if (Int64.TryParse(fifth, out num))
                    {
                        value4 = num;
                    }
                    else
                    {
                        value4 = fifth;
                    }
                }
                if (isvariable_six)
                {
                    id5 = sixthResource.Substring(1, sixthResource.Length - 2);
                    long num;
                    if (Int64.TryParse(sixth, out num))
                    {
                        value5 = num;
                    }
                    else
                    {
                        value5 = sixth;
                    }
                }
                // The claimed definition gets its parameters filled before it is returned, so the
                // caller receives it ready to run.
                SetParameters(definition, id1, value1, id2, value2, id3, value3, id4, value4, id5, value5, queryValues);

                return definition;
            }
            return null;
        }

        /// <summary>
        /// Set the definitions for the SQLite2JsonObjectDefinition object with the given identifiers and values
        /// </summary>
        private void SetParameters(SQLite2JsonObjectDefinition d, string id1, object value1, string id2, object value2, string id3, object value3, string id4, object value4, string id5, object value5, Dictionary<string, string> queryValues)
        {
            // Clears only SqlParameters; LiteralValues keep their entries from earlier requests.
            d.SqlParameters.Clear();
            string parameterName;
            // The variable name is looked up in PathVariableParameters. A mapped name starting
            // with "@" becomes a SQL parameter. Any other name is stored as a literal value, but
            // only if that key is not already present.
            if (id1 != null && d.PathVariableParameters.TryGetValue(id1, out parameterName))
            {
                //Update sql parameters
                if (parameterName.StartsWith("@"))
                {
                    d.SqlParameters[parameterName] = value1;
                }
                else if (!d.LiteralValues.ContainsKey(parameterName))
                {
                    d.LiteralValues[parameterName] = value1;
                }
            }
            if (id2 != null && d.PathVariableParameters.TryGetValue(id2, out parameterName))
            {
                //Update sql parameters
                if (parameterName.StartsWith("@"))
                {
                    d.SqlParameters[parameterName] = value2;
                }
                else if (!d.LiteralValues.ContainsKey(parameterName))
                {
                    d.LiteralValues[parameterName] = value2;
                }
            }
            if (id3 != null && d.PathVariableParameters.TryGetValue(id3, out parameterName))
            {
                //Update sql parameters
                if (parameterName.StartsWith("@"))
                {
                    d.SqlParameters[parameterName] = value3;
                }
                else if (!d.LiteralValues.ContainsKey(parameterName))
                {
                    d.LiteralValues[parameterName] = value3;
                }
            }
            if (id4 != null && d.PathVariableParameters.TryGetValue(id4, out parameterName))
            {
                //Update sql parameters
                if (parameterName.StartsWith("@"))
                {
                    d.SqlParameters[parameterName] = value4;
                }
                else if (!d.LiteralValues.ContainsKey(parameterName))
                {
                    d.LiteralValues[parameterName] = value4;
                }
            }
            if (id5 != null && d.PathVariableParameters.TryGetValue(id5, out parameterName))
            {
                //Update sql parameters
                if (parameterName.StartsWith("@"))
                {
                    d.SqlParameters[parameterName] = value5;
                }
                else if (!d.LiteralValues.ContainsKey(parameterName))
                {
                    d.LiteralValues[parameterName] = value5;
                }
            }
            // The user ids are written after path values, so they replace a path value mapped to
            // the same name. The value stored may be null.
            if (d.PathVariableParameters.TryGetValue("USER_PERSON_ID", out parameterName))
            {
                //Update sql parameters
                d.SqlParameters[parameterName] = this.UsersPersonId;
            }
            if (d.PathVariableParameters.TryGetValue("USER_ID", out parameterName))
            {
                //Update sql parameters
                d.SqlParameters[parameterName] = this.UsersUserId;
            }

            // Query values go last and overwrite any path or user value with the same mapped name.
            // They are always stored as strings, which is what ProcessQueryStringParameters relies
            // on.
            foreach (var pair in queryValues)
            {
                string queryField;
                if (d.PathVariableParameters.TryGetValue(pair.Key, out queryField))
                {
                    d.SqlParameters[queryField] = pair.Value;
                }
            }

            //Process any child nodes
            foreach (var item in d)
            {
                // Nested object definitions get the same values. Each recursive call clears that
                // child's own SqlParameters first.
                if (item is SQLite2JsonObjectDefinition)
                {
                    SetParameters(item as SQLite2JsonObjectDefinition, id1, value1, id2, value2, id3, value3, id4, value4, id5, value5, queryValues);
                }
            }
        }

        /// <summary>
        /// Parse a resource string to fill out the baseResource and each place of the resource path and query string parameters
        /// </summary>
        private static void ParseResourceString(string resource,
            out string baseResource, out string first, out string second, out string third, out string fourth,
            out string fifth, out string sixth, out Dictionary<string, string> queryValues)
        {
            // Splits the request at the first '?'. A '?' at index 0 is not treated as a query
            // start, so the whole string stays the base.
            int queryStringIndex = resource.IndexOf('?');
            queryValues = new Dictionary<string, string>();
            baseResource = resource;
            if (queryStringIndex > 0)
            {
                // Keys and values are unescaped. When a key repeats, its first value is kept. A
                // key with no '=' gets the empty third group. For "?tag=a&tag=b&x", tag maps to
                // "a" and x to the unescaped empty group.
                queryValues =
                    (from Match x in Regex.Matches(resource.Substring(queryStringIndex + 1), "([^?=&]+)(=([^&]*))?")
                     select x).GroupBy(x => SerializationUtil.Unescape(x.Groups[1].Value)).ToDictionary(x => x.Key, x => SerializationUtil.Unescape(x.First().Groups[3].Value));
                baseResource = resource.Substring(0, queryStringIndex);
            }
            // The base path is unescaped before it is split, so escaped characters are compared in
            // decoded form against the template segments.
            first = SerializationUtil.Unescape(baseResource).FirstPart();
            second = SerializationUtil.Unescape(baseResource).SecondPart();
            third = SerializationUtil.Unescape(baseResource).ThirdPart();
            fourth = SerializationUtil.Unescape(baseResource).FourthPart();
            fifth = SerializationUtil.Unescape(baseResource).FifthPart();
            sixth = SerializationUtil.Unescape(baseResource).SixthPart();
        }

        /// <summary>
        /// Collect the path variables from the given XML element
        /// </summary>
        private static HashSet<string> GetPathVariables(XElement element)
        {
            // Reads every direct resource child's text. For "people/{pid}/notes/{nid}" it returns
            // {pid, nid}; a name that repeats is kept once.
            var parameters = from x in element.Elements()
                             where x.Name == "resource"
                             select x;
            var results = new HashSet<string>();
            foreach (var p in parameters)
            {
                var val = p.Value;
                foreach (var s in val.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Only segments that both start with "{" and end with "}" count; the braces
                    // are stripped.
                    if (s.StartsWith("{") && s.EndsWith("}"))
                    {
                        results.Add(s.Substring(1, s.Length - 2));
                    }
                }

            }
            return results;
        }

        /// <summary>
        /// Flags read from a get or post element's attributes. Queue and UseServer make
        /// ProcessResource return before running SQL; IsArray selects array output; RequestBodyName
        /// names the body's path-variable mapping.
        /// </summary>
        public class RestAttributes
        {
            public bool IsArray { get; set; }
            public bool UseServer { get; set; }
            public bool Queue { get; set; }
            public bool GenerateId { get; set; }
            public string RequestBodyName { get; set; }
        }

        /// <summary>
        /// A information object to describe a given resource endpoint
        /// </summary>
        public class ResourceDefinition
        {
            /// <summary>
            /// The URL to describe mapping to the resource
            /// </summary>
            public string Url { get; set; }

            /// <summary>
            /// The collection of query values needed for this resource mapping
            /// </summary>
            public HashSet<string> QueryValues
            {
                get
                {
                    return this.queryValues;
                }
                set
                {
                    this.queryValues = value;
                }
            }
            /// <summary>
            /// Starts empty; ProcessXmlNodeForRestDef replaces it with the definition's
            /// query-string parameter names.
            /// </summary>
            private HashSet<string> queryValues = new HashSet<string>();

            /// <summary>
            /// The collection of path variables 
            /// </summary>
            public HashSet<string> PathVariables
            {
                get
                {
                    return this.pathVariables;
                }
                set
                {
                    this.pathVariables = value;
                }
            }
            /// <summary>
            /// Starts empty; filled with the brace-stripped variable names from the resource
            /// template.
            /// </summary>
            private HashSet<string> pathVariables = new HashSet<string>();
        }
    }
}
