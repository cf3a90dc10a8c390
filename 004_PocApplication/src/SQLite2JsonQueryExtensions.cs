/*
 * Extension methods on SQLite2JsonDb that run parameterized SQLite queries for users,
 * configuration, drugs, diagnosis codes, clinical orders and permissions, and return rows as
 * SQLite2JsonObject values or single fields. Every call to ExecuteQuery passes the queried table's
 * name, the SQL, and then alternating parameter names and values. The two drug searches first
 * fetch candidates with a LIKE prefix. They then drop names whose leading characters differ from
 * the first search word by more than one edit, and sort the rest by UnsafeVectorLevenshtein
 * distance against the whole search text. QueryDrugsByName also uses the lists from
 * QueryRouteStrings and QueryUnitsStrings to prefer rows that match the typed dose, route and
 * unit.
 */
using SQLite2Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PocApplication
{
    public static class SQLite2JsonQueryExtensions
    {
        /// <summary>
        /// Keys are the distinct powers of two from 1 to 256, and each is paired with a display
        /// label for a parameter type.
        /// </summary>
        private static readonly Dictionary<long, string> paramTypeToDesc = new Dictionary<long, string>()
        {
            {1L,         "List"},
            {2L,         "Text"},
            {4L,         "Number"},
            {8L,         "Date"},
            {16L,        "Edit List"},
            {32L,        "Float"},
            {64L,        "Time"},
            {128L,       "Boolean"},
            {256L,       "Percent"},
        };

        /// <summary>
        /// Loads every User row and compares usernames in memory after lowercasing both sides, so
        /// matching ignores case and the first matching row's id wins. Returns -1 when the query
        /// yields no rows or no username matches.
        /// </summary>
        public static async Task<long> QueryUserIdByUserName(this SQLite2JsonDb db, string username)
        {
            var results = await db.ExecuteQuery("User", @"SELECT id, Username FROM User");
            if (results == null || results.Count() < 1)
            {
                return -1;
            }

            foreach (var result in results)
            {
                if (((string)result["Username"]).ToLower() == username.ToLower())
                {
                    return (long)result["id"];
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the PersonId of the User row with the given id, or -1 when no row has that id.
        /// </summary>
        public static async Task<long> QueryPersonIdByUserId(this SQLite2JsonDb db, long userId)
        {
            var result = (await db.ExecuteQuery("User",
                                          @"SELECT PersonId FROM User WHERE id = @UserId",
                                          "@UserId", userId)).FirstOrDefault();
            if (result == null)
            {
                return -1;
            }

            return (long)result["PersonId"];
        }

        /// <summary>
        /// Reads the SESSION_TIMEOUT row of ConfigurationOptions. The result is null when the row
        /// is missing or when its value is not a string.
        /// </summary>
        public static async Task<string> QuerySessionTimeout(this SQLite2JsonDb db)
        {
            var result = (await db.ExecuteQuery("ConfigurationOptions",
                                          "SELECT value from ConfigurationOptions WHERE code = @code",
                                          "@code", "SESSION_TIMEOUT")).FirstOrDefault();
            if (result == null)
            {
                return null;
            }

            return result["value"] as string;
        }

        /// <summary>
        /// Fuzzy drug search over MedicationAmtList. It filters candidates by the first word, keeps
        /// the best tier of dose, route and unit matches, sorts by edit distance and returns at
        /// most 50 rows.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryDrugsByName(this SQLite2JsonDb db, string name)
        {
            // SQLite caps the candidates at 50 rows whose brand_description starts with the first
            // search word. The left join adds drug_id where a brand name matches without regard to
            // case, and leaves it null where none does.
            string sql = @"select ma.brand_description, ma.route_abbr, ma.strength_num_amount, ma.unit_abbr, ma.Combo, " +
                         "mb.drug_id from MedicationAmtList as ma left join MedicationBrandName as mb on lower(ma.brand_description) " +
                         "= lower(mb.brand_description) where ma.brand_description like @DrugName1  limit 50";
            // Search text shorter than three characters returns no rows and never queries the
            // database.
            if (name.Length < 3)
            {
                return Enumerable.Empty<SQLite2JsonObject>();
            }

            // Only the first space-separated word drives the SQL pattern. For example, "amox 500
            // mg po" becomes "amox%".
            string searchTerm1 = $"{name.Split(' ')[0]}%";

            var routes = await QueryRouteStrings(db);
            // Abbreviations are lowercased so the token checks below can compare against
            // lowercased tokens.
            IEnumerable<string> routeAbbrs = routes.Select(x => (x["Abbrev"] as string).ToLower());

            IEnumerable<string> unitAbbrs = (await QueryUnitsStrings(db)).Select(x => (x["Abbrev"] as string).ToLower());


            //Split the incoming string and find the dose, route and unit
            string[] tokens = name.Split(' ');
            // TryParse writes 0 into dose when it fails. If no token is numeric, dose therefore
            // ends at 0, and the later dose > 0 check treats that as no dose.
            double dose = double.NegativeInfinity;
            foreach (string token in tokens)
            {
                if (double.TryParse(token, out dose))
                {
                    break;
                }
            }

            string route = null;
            string unit = null;

            // A later token overwrites an earlier match. A single token can set both route and
            // unit if it appears in both lists.
            foreach(string token in tokens)
            {
                if(routeAbbrs.Contains(token.ToLower()))
                {
                    route = token.ToLower();
                }

                if(unitAbbrs.Contains(token.ToLower()))
                {
                    unit = token.ToLower();
                }
            }

            var items = (await db.ExecuteQuery("MedicationAmtList", sql, "@DrugName1", searchTerm1)).ToList();

            //Only include the trade names that match the first search term
            //If this wasn't appied the query would return a large
            //number of products that have ingredients that match the first search term.
            //The assumption is that most of the time the user is looking for the trade name
            var toRemove = new List<SQLite2JsonObject>();
            // Keeps a row only if its brand prefix is within one edit of the first word and its
            // first letter matches the first letter of the search text.
            items.ForEach((x) =>
            {
                var brandName = (string)x["brand_description"];
                // The brand is cut to the first word's length and both sides are lowercased. For
                // the word "amox", "Amoxil" gives "amox" at distance 0 and is kept, while
                // "Ambisome" gives "ambi" at distance 2 and is removed. Brands shorter than the
                // word are compared whole.
                if (Math.Abs(SQLite2JsonQueryExtensions.UnsafeVectorLevenshtein(brandName.Length > tokens[0].Length ? brandName.Substring(0, tokens[0].Length).ToLower() : brandName.ToLower(), tokens[0].ToLower())) > 1)
                {
                    toRemove.Add(x);
                }
                else
                {
                    //make sure the first letter matches
                    if(brandName.Substring(0, 1).ToLower() != name.Substring(0, 1).ToLower())
                    {
                        toRemove.Add(x);
                    }
                }
            });

            // Removal waits until ForEach has finished, because List.ForEach does not allow the
            // list to change while it runs.
            foreach(var item in toRemove)
            {
                items.Remove(item);
            }

            //Keep only the results with the most matches of route, unit and dose
            List<SQLite2JsonObject> ones = new List<SQLite2JsonObject>();
            List<SQLite2JsonObject> twos = new List<SQLite2JsonObject>();
            List<SQLite2JsonObject> threes = new List<SQLite2JsonObject>();
            foreach (SQLite2JsonObject item in items)
            {
                // Each row scores one point each for unit, route and dose agreement. For "amox 500
                // mg po", a row with mg, po and strength 500 scores 3.
                int matches = 0;
                string unitAbbr = (string)item["unit_abbr"];
                string routeAbbr = (string)item["route_abbr"];
                // The strength is read as a string and parsed with double.Parse only when a
                // positive dose was typed.
                string strengthNum = (string)item["strength_num_amount"];

                if (unit != null)
                {
                    if (unitAbbr.ToLower() == unit)
                    {
                        matches++;
                    }
                }
                if (route != null)
                {
                    if (routeAbbr.ToLower() == route)
                    {
                        matches++;
                    }
                }
                // The dose counts when it is within less than 1 of the strength. A typed 500
                // matches 500 or 500.5, but not 501.
                if (dose > 0)
                {
                    if (Math.Abs(double.Parse(strengthNum) - dose) < 1.0)
                    {
                        matches++;
                    }
                }

                // Rows that score zero are placed in no tier.
                if (matches == 3)
                {
                    threes.Add(item);
                }
                else if (matches == 2)
                {
                    twos.Add(item);
                }
                else if (matches == 1)
                {
                    ones.Add(item);
                }
            }

            // Picks the highest tier that has rows. When every row scored zero, items keeps all
            // the filtered rows unchanged.
            if(threes.Count() > 0)
            {
                items = threes;
            }else if(twos.Count() > 0)
            {
                items = twos;
            }else if(ones.Count() > 0)
            {
                items = ones;
            }

            // Each brand is cut to the length of the full search text and compared to it without
            // lowercasing, so case differences count as edits. Ties fall back to string.CompareTo
            // on the brand.
            items.Sort((x, y) =>
            {
                var xs = (string)x["brand_description"];
                var ys = (string)y["brand_description"];

                var xlDistance = SQLite2JsonQueryExtensions.UnsafeVectorLevenshtein(xs.Length > name.Length ? xs.Substring(0, name.Length) : xs, name);
                var ylDistance = SQLite2JsonQueryExtensions.UnsafeVectorLevenshtein(ys.Length > name.Length ? ys.Substring(0, name.Length) : ys, name);

                var distanceComp = xlDistance.CompareTo(ylDistance);
                if (distanceComp != 0)
                {
                    return distanceComp;
                }
                return xs.CompareTo(ys);
            });

            // Returns at most the first 50 sorted rows.
            if (items.Count <= 50)
            {
                return items;
            }
            else
            {
                return items.GetRange(0, 50);
            }
        }

        /// <summary>
        /// Fuzzy drug search over multum_drug_name, joined to drug ids. It uses the same first-word
        /// edit filter and distance sort as QueryDrugsByName, but does no dose, route or unit
        /// tiering.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryDrugsByMultumName(this SQLite2JsonDb db, string name)
        {
            // This SQL has no row limit, so the cap of 50 at the end of the method is the only
            // bound on the result size.
            string sql = @"select multum_drug_name.drug_name, multum_drug_id.drug_id " +
                         "FROM multum_drug_name " +
                         "LEFT JOIN multum_drug_id " +
                         "ON multum_drug_name.drug_synonym_id = multum_drug_id.drug_synonym_id " +
                         "WHERE multum_drug_name.drug_name like @DrugName1";

            if (name.Length < 3)
            {
                return Enumerable.Empty<SQLite2JsonObject>();
            }

            // The pattern is the first two lowercased characters, so "amoxicillin 250" becomes
            // "am%". This is broader than the first word, which leaves most of the narrowing to
            // the edit-distance filter.
            string searchTerm1 = name.Substring(0, 2).ToLower() + "%";

            //Split the incoming string and find the dose
            string[] tokens = name.Split(' ');
            double dose = double.NegativeInfinity;
            foreach (string token in tokens)
            {
                if (double.TryParse(token, out dose))
                {
                    break;
                }
            }

            var items = (await db.ExecuteQuery("multum_drug_name", sql, "@DrugName1", searchTerm1)).ToList();

            //Only include the drug names that match the first search term
            var toRemove = new List<SQLite2JsonObject>();
            // This is the same one-edit prefix check and first-letter check as in
            // QueryDrugsByName, applied to drug_name.
            items.ForEach((x) =>
            {
                var drugName = (string)x["drug_name"];
                if (Math.Abs(SQLite2JsonQueryExtensions.UnsafeVectorLevenshtein(drugName.Length > tokens[0].Length ? drugName.Substring(0, tokens[0].Length).ToLower() : drugName.ToLower(), tokens[0].ToLower())) > 1)
                {
                    toRemove.Add(x);
                }
                else
                {
                    //make sure the first letter matches
                    if (drugName.Substring(0, 1).ToLower() != name.Substring(0, 1).ToLower())
                    {
                        toRemove.Add(x);
                    }
                }
            });

            foreach (var item in toRemove)
            {
                items.Remove(item);
            }

            // Orders rows by the distance between the drug name, cut to the search length, and the
            // raw search text. Ties are broken by string.CompareTo.
            items.Sort((x, y) =>
            {
                var xdn = (string)x["drug_name"];
                var ydn = (string)y["drug_name"];

                var xlDistance = SQLite2JsonQueryExtensions.UnsafeVectorLevenshtein(xdn.Length > name.Length ? xdn.Substring(0, name.Length) : xdn, name);
                var ylDistance = SQLite2JsonQueryExtensions.UnsafeVectorLevenshtein(ydn.Length > name.Length ? ydn.Substring(0, name.Length) : ydn, name);

                var distanceComp = xlDistance.CompareTo(ylDistance);
                if (distanceComp != 0)
                {
                    return distanceComp;
                }
                return xdn.CompareTo(ydn);
            });

            if (items.Count <= 50)
            {
                return items;
            }
            else
            {
                return items.GetRange(0, 50);
            }
        }

        /// <summary>
        /// Returns the Abbrev values of the UNITLIST choices, which QueryDrugsByName lowercases to
        /// recognise unit tokens.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryUnitsStrings(this SQLite2JsonDb db)
        {
            string sql = @"select Abbrev from ListChoices where ListName = 'UNITLIST'";
            return await db.ExecuteQuery("ListChoices", sql);
        }

        /// <summary>
        /// Returns the Abbrev values of the ROUTELIST choices, which QueryDrugsByName uses to
        /// recognise route tokens.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryRouteStrings(this SQLite2JsonDb db)
        {
            string sql = @"select Abbrev from ListChoices where ListName = 'ROUTELIST'";
            return await db.ExecuteQuery("ListChoices", sql);
        }

        /// <summary>
        /// Builds an OR of up to three clauses, one per word. Each clause prefix-matches either
        /// Code or Description among rows with Validity = 1. For "chest pain left arm", only
        /// "chest%", "pain%" and "left%" are bound.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryIcd9ForTerm(
            this SQLite2JsonDb db, string term)
        {
            string sql =
                "select Code, Description from DiagnosisReference where Validity = 1 and (";

            // The text is split on single spaces, so consecutive spaces give empty words, and an
            // empty word's pattern is just %.
            string[] subTerms = term.Split(' ');
            int i = 0;
            foreach (string subTerm in subTerms)
            {
                if (i == 0)
                {
                    sql +=
                        $@" ( Code like @Icd{i} or Description like @Desc{i} )";
                }
                else
                {
                    // The loop stops on the fourth word, so i never exceeds 3.
                    if (i >= 3)
                    {
                        //Only 3 terms supported
                        break;
                    }
                    sql +=
                        $@" or ( Code like @Icd{i} or Description like @Desc{i} )";
                }

                i++;
            }

            // Closes the parenthesis that the base SQL left open.
            sql += " )";

            // i equals the number of clauses written, so each case binds exactly the @Icd and
            // @Desc pairs that the SQL references.
            switch (i)
            {
                case 0:
                    return Enumerable.Empty<SQLite2JsonObject>();
                case 1:
                    return await db.ExecuteQuery("DiagnosisReference", sql,
                                "@Icd0", $@"{subTerms[0]}%",
                                "@Desc0", $@"{subTerms[0]}%");
                case 2:
                    return await db.ExecuteQuery("DiagnosisReference", sql,
                                "@Icd0", $@"{subTerms[0]}%",
                                "@Desc0", $@"{subTerms[0]}%",
                                "@Icd1", $@"{subTerms[1]}%",
                                "@Desc1", $@"{subTerms[1]}%");
                case 3:
                    return await db.ExecuteQuery("DiagnosisReference", sql,
                                "@Icd0", $@"{subTerms[0]}%",
                                "@Desc0", $@"{subTerms[0]}%",
                                "@Icd1", $@"{subTerms[1]}%",
                                "@Desc1", $@"{subTerms[1]}%",
                                "@Icd2", $@"{subTerms[2]}%",
                                "@Desc2", $@"{subTerms[2]}%");
                default:
                    return Enumerable.Empty<SQLite2JsonObject>();
            }
        }

        /// <summary>
        /// returns a List of ClinicalOrderTopic rows that match the search term and has an order with a
        /// OrderType in types[] and discipline legacy name in disciplines[]
        /// </summary>
        /// <param name="db"></param>
        /// <param name="search">term to search on</param>
        /// <param name="types">order type ACTION|RISK|GOAL|OUTCOMES</param>
        /// <param name="disciplines">legacy disciplines</param>
        /// <returns></returns>
        public static async Task<IEnumerable<SQLite2JsonObject>>
            QueryClinicalOrderTopicsByTerm(this SQLite2JsonDb db,
                                           string search, string[] types, string[] disciplines)
        {
            // DISTINCT collapses topics that are reached through several matching configs or
            // disciplines.
            string sql =
                "SELECT DISTINCT t.* FROM ClinicalOrderConfig c " +
                "LEFT JOIN ClinicalOrderTopic t ON c.TopicId = t.Id ";

            // The discipline joins are inner joins, and they must come before WHERE because the IN
            // filter below refers to d.Name.
            if (disciplines != null && disciplines.Length > 0)
            {
                sql +=
                "JOIN ClinicalOrderConfigDiscipline cd ON cd.ConfigId = c.Id " +
                "JOIN Disciplines d ON d.Id = cd.DisciplineId ";
            }

            sql += "WHERE c.Status = 'ACTIVE' ";

            // With no usable search text (under three characters), no types and no disciplines,
            // the method returns no rows.
            if ((search == null || search.Length< 3) &&
                (types == null || types.Length < 1) &&
                (disciplines == null || disciplines.Length < 1))
            {
                return Enumerable.Empty<SQLite2JsonObject>();
            }

            if (search != null && search.Length >= 3)
            {
                sql +=
                "AND (lower(c.OrderText) like @Search OR lower(c.OrderTextShort) like @Search OR lower(c.Label) like @Search) ";
            }
            // For types ["A","B"], this appends "AND (c.OrderType = @OrderType0 OR c.OrderType =
            // @OrderType1 ) ".
            if (types != null && types.Length > 0)
            {
                sql += "AND (";
                for (int i = 0; i < types.Length; ++i)
                {
                    if (i == 0)
                    {
                        sql += $"c.OrderType = @OrderType{i} ";
                    }
                    else
                    {
                        sql += $"OR c.OrderType = @OrderType{i} ";
                    }
                }
                sql += ") ";
            }

            var disciplineParams = new List<object>();
            // For disciplines ["X","Y"], this appends "AND d.Name IN (@Discipline0, @Discipline1)
            // " and records the name and value pairs in the same order.
            if (disciplines != null && disciplines.Length > 0)
            {
                sql +=
                "AND d.Name IN (";

                var i = 0;
                foreach (string discipline in disciplines)
                {
                    if (i > 0)
                    {
                        sql += ", ";
                    }
                    sql += $"@Discipline{i}";
                    disciplineParams.Add($"@Discipline{i}");
                    disciplineParams.Add(discipline);
                    i++;
                }
                sql += ") ";
            }

            var searchTerm = "";
            if (search != null && search.Length >= 3)
            {
                // The search text is wrapped in % so that it matches anywhere within the order
                // text, short text or label.
                searchTerm = $"%{search}%";
            }

            // @Search and @OrderType0 to @OrderType3 are always bound, with an empty string where
            // no value was supplied.
            var orderType0 = types != null && types.Length > 0 ? types[0] : "";
            var orderType1 = types != null && types.Length > 1 ? types[1] : "";
            var orderType2 = types != null && types.Length > 2 ? types[2] : "";
            var orderType3 = types != null && types.Length > 3 ? types[3] : "";

            var queryParams = new List<object>
            {
                "@Search", searchTerm,
                "@OrderType0", orderType0,
                "@OrderType1", orderType1,
                "@OrderType2", orderType2,
                "@OrderType3", orderType3
            };
            queryParams.AddRange(disciplineParams);

            return (await db.ExecuteQuery("ClinicalOrderTopic", sql, queryParams.ToArray())).ToList();
        }


        /// <summary>
        /// returns a List of ClinicalOrderConfig rows that reference one of the passed in ids
        /// </summary>
        /// <param name="db"></param>
        /// <param name="ids">Clinical Order Config ids to find related ClinicalOrderConfigs for</param>
        /// <returns></returns>
        public static async Task<IEnumerable<SQLite2JsonObject>>
            QueryClinicalOrderConfigForRelated(this SQLite2JsonDb db, long[] ids)
        {
            // {0} is later replaced by the generated placeholder list. The query returns configs
            // whose DefaultGoal equals the Label of any config with a listed id.
            string sql =
            "SELECT * FROM ClinicalOrderConfig WHERE DefaultGoal IN " +
            "(SELECT Label FROM ClinicalOrderConfig WHERE id IN ({0}))";

            // For ids [5, 9], this gives "@Param0, @Param1" and fills paramValues with ["@Param0",
            // 5, "@Param1", 9].
            var paramNames = ids.Select((s, i) => "@Param" + i).ToArray();
            var paramList = string.Join(", ", paramNames);
            sql = string.Format(sql, paramList);
            object[] paramValues = new object[ids.Length + paramNames.Length];
            var idEnumerator = ids.GetEnumerator();
            var paramEnumerator = paramNames.GetEnumerator();
            int j = 0;
            // Steps both enumerators together, so each placeholder name is immediately followed by
            // its id.
            while(paramEnumerator.MoveNext())
            {
                paramValues[j++] = paramEnumerator.Current;
                idEnumerator.MoveNext();
                paramValues[j++] = idEnumerator.Current;
            }

            var result = await db.ExecuteQuery("ClinicalOrderConfig", sql, paramValues);
            // Adds a Disciplines array to each returned row before the rows reach the caller.
            await AddDisciplinesToOrders(db, result);
            return result;
        }

        /// <summary>
        /// The SQL already filters on the developer code. Contains therefore returns true exactly
        /// when at least one such row exists.
        /// </summary>
        public static async Task<bool> QueryUserDeveloperPermission(this SQLite2JsonDb db)
        {
            var results = await db.ExecuteQuery("Permissions",
                "SELECT code FROM Permissions WHERE code = @DevCode", "@DevCode", "BRAVOTRO_DEVELOPER");
            var permissions = results.Select(x => (string)x["code"]);

            return permissions.Contains("BRAVOTRO_DEVELOPER");
        }

        /// <summary>
        /// Returns true when a MOBILE_PROTOTYPE row exists in Permissions.
        /// </summary>
        public static async Task<bool> QueryUserPrototypePermission(this SQLite2JsonDb db)
        {
            var results = await db.ExecuteQuery("Permissions",
                "SELECT code FROM Permissions WHERE code = @ProtoCode", "@ProtoCode", "MOBILE_PROTOTYPE");
            var permissions = results.Select(x => (string)x["code"]);

            return permissions.Contains("MOBILE_PROTOTYPE");
        }

        /// <summary>
        /// Returns true when a MOBILE_TRAINING row exists in Permissions.
        /// </summary>
        public static async Task<bool> QueryUserTrainingPermission(this SQLite2JsonDb db)
        {
            var results = await db.ExecuteQuery("Permissions",
                "SELECT code FROM Permissions WHERE code = @TrainingCode", "@TrainingCode", "MOBILE_TRAINING");
            var permissions = results.Select(x => (string)x["code"]);

            return permissions.Contains("MOBILE_TRAINING");
        }

        /// <summary>
        /// Performance collection defaults to on. The result is false only when the first row's
        /// value is a non-null string other than an exact, case-sensitive "Y", such as "N" or "y".
        /// </summary>
        public static async Task<bool> QueryEnablePerfData(this SQLite2JsonDb db)
        {
            var agencyConfigQuery = "SELECT tag, value FROM AgencyConfig WHERE tag = 'HWM.COLLECT.PERF.DATA'";
            var results = await db.ExecuteQuery("AgencyConfig", agencyConfigQuery);
            var value = results.Select(x => (string)x["value"]).FirstOrDefault();

            return (results.Count() == 0 || value == null || value == "Y");
        }

        /// <summary>
        /// Runs one query per row that has an id, and writes the discipline names back into that
        /// row.
        /// </summary>
        static async Task AddDisciplinesToOrders(SQLite2JsonDb db, IEnumerable<SQLite2JsonObject> objects)
        {
            foreach(var obj in objects)
            {
                if ((obj["id"]) != null)
                {
                    string sql = "SELECT d.Name FROM ClinicalOrderConfigDiscipline cd " +
                                 "JOIN Disciplines d " +
                                 "ON d.Id = cd.DisciplineId WHERE cd.ConfigId = @ConfigId";
                    var result = await db.ExecuteQuery("ClinicalOrderConfigDiscipline", sql, "@ConfigId", obj["id"]);
                    List<string> joinedNames = new List<string>();
                    foreach(var res in result)
                    {
                        joinedNames.Add(res["Name"].ToString());
                    }
                    // The names are stored as a string array under "Disciplines". Rows whose id is
                    // null get no such key.
                    obj["Disciplines"] = joinedNames.ToArray();
                }
            }
        }

        /// <summary>
        /// Computes the Levenshtein edit distance between s and t in O(n·m) time while keeping only
        /// two rows of length n + 1. For example, "kitten" and "sitting" give 3.
        /// </summary>
        public static unsafe int UnsafeVectorLevenshtein(string s, string t)
        {
            var n = s.Length;
            var m = t.Length;
            // stackalloc zero-fills both buffers, which makes d[0] start at 0, the distance
            // between two empty prefixes.
            var d = stackalloc int[(n + 1)];
            var dPrime = stackalloc int[(n + 1)];

            if (n == 0)
            {
                return m;
            }

            if (m == 0)
            {
                return n;
            }

            // The starting row holds the cost of turning each prefix of s into the empty string,
            // which is i deletions.
            for (var i = 1; i <= n; i++)
            {
                d[i] = i;
            }

            fixed(char* pS = s, pT = t)
            {
                for (var j = 1; j <= m; j++)
                {
                    // Column zero holds the cost of building the first j characters of t from an
                    // empty prefix of s.
                    dPrime[0] = j;
                    for (var i = 1; i <= n; i++)
                    {
                        int cost = (pS[i - 1] == pT[j - 1]) ? 0 : 1;

                        // These are the deletion, insertion and substitution (or match) costs. The
                        // cell keeps the smallest of the three.
                        var mostLeft = d[i] + 1;
                        var mostDown = dPrime[i - 1] + 1;
                        var dioganal = d[i - 1] + cost;

                        if (mostDown < mostLeft)
                            mostLeft = mostDown;

                        if (dioganal < mostLeft)
                            mostLeft = dioganal;

                        dPrime[i] = mostLeft;
                    }

                  // Swapping the buffers makes the row just computed become d, the previous row,
                  // for the next j.
                  var tmp = d;
                d = dPrime;
                dPrime = tmp;
                }

                // After the final swap, d holds the last row. For "ab" and "b", the only row is
                // [1, 1, 1], and d[2] = 1.
                return d[n];
            }
        }
    }
}
