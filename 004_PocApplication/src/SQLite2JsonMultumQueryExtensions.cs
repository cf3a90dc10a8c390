/*
 * Extension methods on SQLite2JsonDb that query a SQLite drug database. The first method is a
 * free-text drug search whose parameterized LIKE conditions are built from the words of the query.
 * Four other methods check a list of drug ids for therapeutic duplication, drug-drug, drug-allergy
 * and drug-food problems. Each check drops and recreates its own ex_ temporary tables inside one
 * transaction, then loads the ids and expands combination drugs into their member elements. It
 * then pairs or counts those elements, writes the matches into response tables, commits, and reads
 * the response tables back on the same connection. A static semaphore makes these checks run one
 * at a time, and the search keeps a static list of routes that is loaded on its first call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite2Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;

namespace PocApplication
{

    /// <summary>
    /// Static holder for the extension methods. Its three static fields are shared by every call in
    /// the process: the semaphore, the cached route list and the log path.
    /// </summary>
    public static class SQLite2JsonMultumQueryExtensions
    {
        /// <summary>
        /// Initial count 1, so only one temporary-table check can run at a time. The drug-drug and
        /// drug-food checks build tables with the same ex_int_ names, and the allergy check drops
        /// ex_int_interest_drug_list too. Without this lock, one check could drop or refill tables
        /// that another check is still reading.
        /// </summary>
        private static readonly SemaphoreSlim tempTableSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Null until the first drug search calls PopulateRoutes, and then kept for the life of the
        /// process. Routes added to DrugDefinition later are not seen until the process restarts.
        /// </summary>
        private static List<string> routes = null;
        /// <summary>
        /// Only the Stop helper uses this path. Each call opens the file, appends one line and
        /// closes it.
        /// </summary>
        private static string logPath = "C:\\sqllog.txt";

        /// <summary>
        /// Runs a search over DrugDefinition and returns at most 200 rows. The first word of name
        /// is the drug word. The words before the first number are qualifiers, each classed as a
        /// route or a name fragment. The first number, if positive, becomes an exact dose filter.
        /// Example: "lisinopril oral 10 mg" gives drug "lisinopril", qualifier "oral" and dose 10,
        /// and "mg" is ignored. With includeSynonyms, every name row that shares a drugId and route
        /// with a matching row is returned, not only the matching rows themselves.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryDrugDefinitionForName(
            this SQLite2JsonDb db,
                string name,
                bool includeSynonyms)
        {

            // The route list has to be loaded before the qualifier words are classified further
            // down. It is fetched only when the static field is still null.
            if (routes == null)
            {
                await PopulateRoutes(db);
            }

            // Splitting on single spaces means two spaces in a row produce an empty word. A null
            // name throws here. The first word is always used as the drug word, even if it is a
            // number.
            var pieces = name.Split(' ');
            var drug = pieces.First();
            var otherPieces = pieces.Skip(1);
            var parameters = new List<object>();
            // The counter is increased before each use, so the first generated name is
            // @DrugName1112. @Route names share the same counter, so no two generated names share
            // a number. Example: "amox tab oral", where only "oral" is a route prefix, uses
            // @DrugName1112–1114 for the three drug patterns and @DrugName1115 for "tab". It then
            // uses @DrugName1116 and @Route1117 for "oral".
            var paramIndex = 1111;

            // Ranks each row by how the drug word matches drugName: 1 for an exact match, 2 for a
            // prefix, 3 for a match anywhere and 99 otherwise. Under SQLite defaults, = is
            // case-sensitive but LIKE ignores ASCII case. So searching "amoxicillin" ranks a row
            // named "Amoxicillin" 2, not 1. A score of 99 appears only in the synonym branch,
            // where a returned row may not contain the drug word at all.
            var sbpriority = new StringBuilder();
            sbpriority.Append("CASE WHEN drugName = @DrugPriorityExact THEN 1 ");
            sbpriority.Append("     WHEN drugName LIKE @DrugPriorityStart THEN 2 ");
            sbpriority.Append("     WHEN drugName LIKE @DrugPriorityAny THEN 3 ");
            sbpriority.Append("     ELSE 99 ");
            sbpriority.Append(" END AS DrugPriority ");
            // parameters is a flat list of alternating entries, a placeholder name followed by its
            // value. Every name added must be followed at once by its value, or all later pairs
            // shift by one.
            parameters.Add("@DrugPriorityExact");
            parameters.Add(drug);
            parameters.Add("@DrugPriorityStart");
            parameters.Add(drug + "%");
            parameters.Add("@DrugPriorityAny");
            parameters.Add("%" + drug + "%");

            // The same priority text goes into both halves of the UNION. Both halves therefore
            // refer to the same three @DrugPriority placeholders.
            var priority = sbpriority.ToString();
            var dose = 0.0;
            var doseStmt = "";


            // TakeWhile keeps the words before the first one that double.TryParse accepts, and
            // dose keeps that parsed number. TryParse sets dose to 0 on each failure, so dose
            // stays 0 if no word parses. ToList runs the scan here, before dose is checked below;
            // a lazy query would leave dose at 0. Parsing follows the current culture. Example:
            // ["oral", "10", "mg"] gives ["oral"] and dose 10.
            var textDosages = otherPieces.TakeWhile(x => !double.TryParse(x, out dose)).ToList();

            // Only a positive number adds the dose filter. "0" or "-5" still end the qualifier
            // words but add no condition.
            if (dose > 0)
            {
                parameters.Add("@Dose");
                parameters.Add(dose);
                doseStmt = " AND dose = @Dose ";
            }

            // A word counts as a route when any cached route starts with it, compared
            // case-sensitively. Every string starts with the empty string, so an empty word from a
            // double space counts as a route whenever the route list is not empty. This query is
            // lazy and is evaluated again each time it is enumerated below.
            var textRoutes = textDosages.Where(x => routes.Where(y => y.StartsWith(x)).Count() > 0);
            // Except is a set operation. Name words lose their duplicates and any word already
            // classed as a route, so each word ends up in only one group. Repeated route words
            // stay repeated in textRoutes and each adds its own condition.
            var textNames = textDosages.Except(textRoutes);

            // The drug word must start drugName, or follow a hyphen or a slash somewhere inside
            // it. The three choices are wrapped in parentheses so that the ANDed conditions added
            // below apply to all three.
            var sb = new StringBuilder();
            sb.Append("(drugName LIKE ");
            sb.Append("@DrugName" + ++paramIndex);
            parameters.Add("@DrugName" + paramIndex);
            parameters.Add(drug + "%");
            sb.Append(" OR drugName LIKE ");
            sb.Append("@DrugName" + ++paramIndex);
            parameters.Add("@DrugName" + paramIndex);
            parameters.Add("%-" + drug + "%");
            sb.Append(" OR drugName LIKE ");
            sb.Append("@DrugName" + ++paramIndex);
            sb.Append(" ) ");
            parameters.Add("@DrugName" + paramIndex);
            parameters.Add("%/" + drug + "%");

            // Each name word must appear somewhere in drugName. A row must contain every such word
            // to match.
            foreach (var x in textNames)
            {
                sb.Append(" AND ");
                sb.Append("drugName LIKE ");
                sb.Append("@DrugName" + ++paramIndex);
                parameters.Add("@DrugName" + paramIndex);
                parameters.Add("%" + x + "%");
            }

            // A route word matches if it appears anywhere in drugName or starts the route column.
            // The parentheses keep the OR inside this single condition.
            foreach(var x in textRoutes)
            {
                sb.Append(" AND (");
                sb.Append("drugName LIKE ");
                sb.Append("@DrugName" + ++paramIndex);
                parameters.Add("@DrugName" + paramIndex);
                parameters.Add("%" + x + "%");
                sb.Append(" OR ");
                sb.Append("route LIKE ");
                sb.Append("@Route" + ++paramIndex);
                sb.Append(")");
                parameters.Add("@Route" + paramIndex);
                parameters.Add(x + "%");
            }

            // textMatch contains only placeholders, so the search words reach SQLite only as bound
            // values. The fragment is pasted two or four times into the command. SQLite binds
            // every use of a placeholder name to the same value, so each pair is passed only once.
            var textMatch = sb.ToString();

            var selectClause = "";
            var union = "";
            // In this branch, textMatch only selects the drugIds and the routes to return. Any
            // DrugDefinition row with one of those drugIds and one of those routes is returned.
            // The route set is collected across all matches, not per drugId. So a drugId can also
            // come back with a route that matched only for another drug.
            if (includeSynonyms)
            {
                selectClause = "SELECT drugId, drugSynonymId, drugName, dose, unit, form,        strength, quantity, quantityUnit, route, frequency, " + priority + "  FROM DrugDefinition " +
                               " WHERE drugId IN (SELECT drugId                     FROM DrugDefinition                    WHERE " + textMatch + ")" +
                               "    AND route IN (SELECT route                    FROM DrugDefinition                   WHERE " + textMatch + ") " + doseStmt;

                // The second half repeats the same filter but sets dose, unit, form, strength,
                // quantity and quantityUnit to null. UNION removes duplicate rows. So rows that
                // differ only in those columns collapse into one generic row per drugId, synonym,
                // name, route and frequency.
                union = "SELECT drugId, drugSynonymId, drugName, null as dose, null as unit, null as form,        null as strength, null as quantity, null as quantityUnit, route, frequency, " + priority + "  FROM DrugDefinition " +
                               " WHERE drugId IN (SELECT drugId                     FROM DrugDefinition                    WHERE " + textMatch + ")" +
                               "    AND route IN (SELECT route                    FROM DrugDefinition                   WHERE " + textMatch + ") " + doseStmt;

            }
            else
            {
                // Without synonyms, a row is returned only if its own drugName and route satisfy
                // textMatch.
                selectClause = "SELECT drugId, drugSynonymId, drugName, dose, unit, form,        strength, quantity, quantityUnit, route, frequency, " + priority + "  FROM DrugDefinition " +
                " WHERE (" + textMatch + ") " + doseStmt;

                union = "SELECT drugId, drugSynonymId, drugName, null as dose, null as unit, null as form,        null as strength, null as quantity, null as quantityUnit, route, frequency, " + priority + "  FROM DrugDefinition " +
                " WHERE (" + textMatch + ") " + doseStmt;
            }

            // The sort runs on the combined UNION result, and LIMIT keeps its first 200 rows.
            // SQLite sorts NULL before other values in ascending order. So for the same priority
            // and name, the generic row with a null form comes before the detailed rows. COLLATE
            // NOCASE affects only the ordering of drugName, not the matching. A broad query such
            // as one letter returns only its 200 best-ranked rows.
            var commandText = selectClause + "   UNION " + union + "ORDER BY DrugPriority, drugName COLLATE NOCASE, form, strength, route, dose, quantity    LIMIT 200";


            // The flat name/value list goes to the query as one array. "DrugDefinition" is the
            // label passed with this query, and the same label is used for the route lookup.
            return await db.ExecuteQuery("DrugDefinition",
            commandText,
            parameters.ToArray());
        }

        /// <summary>
        /// Fetches each distinct route once and stores the list in the static field. There is no
        /// lock, so two first calls running at the same time may both run the query. The second
        /// result then replaces the first.
        /// </summary>
        private static async Task PopulateRoutes(SQLite2JsonDb db)
        {
            // DISTINCT gives one entry per route value. The route check in the search only tests
            // whether any entry matches, so repeated entries would not change the result.
            var command = "SELECT distinct route FROM DrugDefinition";
            routes = (await db.ExecuteQuery("DrugDefinition", command)).Select(x => (string)x["route"]).ToList();
        }

        /// <summary>
        /// Finds drug elements and duplication categories that occur more often among the given
        /// drugs than their max_therapeutic_duplication allows. Returns one object with a
        /// "drugLevel" list and a "category1Level" list. Duplicate ids count separately, so passing
        /// the same single-ingredient id twice counts its element twice.
        /// </summary>
        public static async Task<SQLite2JsonObject> QueryTherapeuticDuplication(this SQLite2JsonDb db, string[] drugIds)
        {
            var result = new SQLite2JsonObject();

            // The wait comes before the try block, so a failed wait never reaches Release. The
            // finally block below releases only after a wait has succeeded.
            await tempTableSemaphore.WaitAsync();
            try
            {

                // SQLite temporary tables are visible only on the connection that created them. So
                // the tables are built here and read back below through this same connection.
                var connection = db.GetConnection();
                // All drops, creates and inserts run in one transaction. If anything throws before
                // Commit, the transaction is disposed without being committed.
                using (var transaction = connection.BeginTransaction())
                {
                    // Dropping first means every call starts with empty tables, and the CREATE
                    // statements below cannot fail because a table from an earlier call on this
                    // connection still exists.
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_interest_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_interest_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_med_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_med_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_drugs");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_drugs_agg");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_level1");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_level1_agg");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_level2");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_level2_agg");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_level3");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_check_level3_agg");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_response_drug");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_dup_response_cat");

                    // The tables follow the pipeline below: input drug lists, element lists, a
                    // combined check list, element counts, category rows and their totals, and two
                    // response tables.
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_interest_drug_list (drug_id text,drug_synonym_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_interest_element_list (parent_id text, element_id text,drug_synonym_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_med_drug_list (drug_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_med_element_list (parent_id text, element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_drugs (parent_id text, element_id text,drug_synonym_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_drugs_agg (element_id text,element_count integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_level1 (multum_category_id integer,element_count integer,drug_synonym_id integer, parent_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_level1_agg (multum_category_id integer,element_count integer, drug_list text, parent_list text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_level2 (multum_category_id integer,element_count integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_level2_agg (multum_category_id integer,element_count integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_level3 (multum_category_id integer,element_count integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_check_level3_agg (multum_category_id integer,element_count integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_response_drug (drug_id text, drug_name text, drug_count integer, max_therapeutic_duplication integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_dup_response_cat (level integer, multum_category_id integer, category_name text, category_count integer, max_therapeutic_duplication integer, drug_synonymid_list text, parent_list text)");

                    // One row per supplied id, duplicates included. The subquery gives a null
                    // synonym id when no multum_drug_id row matches. If several rows match, SQLite
                    // uses the first one it finds.
                    foreach (var drug in drugIds)
                    {
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_interest_drug_list (drug_id, drug_synonym_id) values (@DrugId, (SELECT drug_synonym_id FROM multum_drug_id WHERE drug_id = @DrugId))", "@DrugId", drug);
                    }

                    // Expands each drug into its elements. A combination drug with member rows
                    // gives one row per member, and any other drug gives one row with element
                    // equal to itself. Example: combination C with members M1 and M2 gives (C, M1)
                    // and (C, M2), and a single drug D gives (D, D). The synonym id is copied from
                    // the parent.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_interest_element_list (parent_id, element_id, drug_synonym_id) SELECT a.drug_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end), a.drug_synonym_id FROM ex_dup_interest_drug_list AS a LEFT JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    // Applies the same expansion to ex_dup_med_drug_list. Those rows have no
                    // synonym id, so they carry a null drug_synonym_id into the combined list.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_med_element_list (parent_id, element_id) SELECT a.drug_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end) FROM ex_dup_med_drug_list AS a LEFT JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    // Both element lists go into one table so the counts below cover both sources
                    // together.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_check_drugs (parent_id, element_id) SELECT ex_dup_med_element_list.parent_id, ex_dup_med_element_list.element_id FROM ex_dup_med_element_list");

                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_check_drugs (parent_id, element_id, drug_synonym_id) SELECT ex_dup_interest_element_list.parent_id, ex_dup_interest_element_list.element_id, ex_dup_interest_element_list.drug_synonym_id FROM ex_dup_interest_element_list");

                    // Counts how often each element appears. Example: ids C (members M1, M2) and
                    // D, where D is M1, give M1 a count of 2 and M2 a count of 1.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_check_drugs_agg (element_id, element_count) SELECT ex_dup_check_drugs.element_id, Count(*) FROM ex_dup_check_drugs GROUP BY ex_dup_check_drugs.element_id");

                    // Joins each element to every duplication category listed for it in the xref
                    // table. Elements with no xref row drop out, and element_count is left null
                    // here.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_check_level1 (multum_category_id, drug_synonym_id, parent_id) SELECT multum_duplication_drug_xref.multum_category_id, ex_dup_check_drugs.drug_synonym_id, ex_dup_check_drugs.parent_id FROM ex_dup_check_drugs INNER JOIN multum_duplication_drug_xref ON ex_dup_check_drugs.element_id = multum_duplication_drug_xref.drug_id");

                    // For each category, counts the element rows, not distinct drugs. So one
                    // combination whose two members share a category counts 2. group_concat
                    // DISTINCT collects comma-separated lists of the synonym ids and parent ids
                    // involved.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_check_level1_agg (multum_category_id, element_count, drug_list, parent_list) SELECT ex_dup_check_level1.multum_category_id, Count(*), group_concat(DISTINCT ex_dup_check_level1.drug_synonym_id), group_concat(DISTINCT ex_dup_check_level1.parent_id) FROM ex_dup_check_level1 GROUP BY ex_dup_check_level1.multum_category_id");

                    // Reports an element when its count is strictly greater than its
                    // max_therapeutic_duplication. The count must reach max + 1. Names come from
                    // name-map rows with function_id 16. An element with no such row is not
                    // reported, and an element with several such rows gives one row per name.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_response_drug (drug_id, drug_name, drug_count, max_therapeutic_duplication) SELECT distinct multum_drug_id.drug_id, multum_drug_name.drug_name, ex_dup_check_drugs_agg.element_count, multum_drug_id.max_therapeutic_duplication FROM ex_dup_check_drugs_agg INNER JOIN multum_drug_id ON ex_dup_check_drugs_agg.element_id = multum_drug_id.drug_id INNER JOIN multum_drug_name_map ON multum_drug_id.drug_id = multum_drug_name_map.drug_id INNER JOIN multum_drug_name ON multum_drug_name.drug_synonym_id = multum_drug_name_map.drug_synonym_id WHERE ex_dup_check_drugs_agg.element_count > multum_drug_id.max_therapeutic_duplication AND multum_drug_name_map.function_id=16");

                    // Reports categories whose element count is strictly greater than the
                    // category's max_therapeutic_duplication, with the level column set to 1.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_dup_response_cat (level, multum_category_id, category_name, category_count, max_therapeutic_duplication, drug_synonymid_list, parent_list) SELECT distinct 1, ex_dup_check_level1_agg.multum_category_id, multum_duplication_categories.category_name, ex_dup_check_level1_agg.element_count, multum_duplication_categories.max_therapeutic_duplication, ex_dup_check_level1_agg.drug_list, ex_dup_check_level1_agg.parent_list FROM ex_dup_check_level1_agg INNER JOIN multum_duplication_categories ON ex_dup_check_level1_agg.multum_category_id = multum_duplication_categories.multum_category_id WHERE (((ex_dup_check_level1_agg.element_count)>multum_duplication_categories.max_therapeutic_duplication))");

                    // Committing before the reads leaves the response tables in place for the
                    // queries that follow.
                    transaction.Commit();
                }

                // These reads run after the commit, on the same connection, and still inside the
                // semaphore. Both keys are always set, and either list may be empty.
                var drugLevel = await db.ExecuteQuery(connection, "result", "SELECT * FROM ex_dup_response_drug");
                var category1Level = await db.ExecuteQuery(connection, "result", "SELECT * FROM ex_dup_response_cat");
                result["drugLevel"] = drugLevel;
                result["category1Level"] = category1Level;

            }
            finally
            {
                tempTableSemaphore.Release();
            }

            return result;

        }

        /// <summary>
        /// Checks every ordered pair of different elements from the given drugs for severity-3
        /// interactions. Each id goes into both the "med" list and the "interest" list, so each
        /// pair is tested in both directions.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryDrugDrugInteractions(this SQLite2JsonDb db, string[] drugIds)
        {
            // Holds the shared semaphore because the ex_int_ table names are also used by the food
            // check.
            await tempTableSemaphore.WaitAsync();
            
            try
            {
                var connection = db.GetConnection();
                using (var transaction = connection.BeginTransaction())
                {
                    // The drops are needed before the CREATE TEMPORARY statements, which would
                    // fail if these tables still existed on the connection.
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_med_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_med_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_interest_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_interest_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_permutation");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_response");

                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_med_drug_list (drug_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_med_element_list (parent_id text, element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_interest_drug_list (drug_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_interest_element_list (parent_id text, element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_permutation (med_parent_id text, med_element_id text, interest_parent_id text, interest_element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_response (interest_parent_id text, interest_element_id text,med_parent_id text, med_element_id text,severity_desc text,int_id integer,int_description text)");

                    // Duplicate ids are inserted twice and lead to duplicate pairs. The DISTINCT
                    // in the response insert collapses identical result rows.
                    foreach (var drug in drugIds)
                    {
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_med_drug_list (drug_id) VALUES (@DrugId)", "@DrugId", drug);
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_interest_drug_list (drug_id) VALUES (@DrugId)", "@DrugId", drug);
                    }

                    // Same expansion as elsewhere: combination drugs become their member elements,
                    // and other drugs stand for themselves.
                    await db.ExecuteNonQuery(transaction, "insert into ex_int_interest_element_list (parent_id, element_id) SELECT a.drug_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end) FROM ex_int_interest_drug_list AS a LEFT OUTER JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    await db.ExecuteNonQuery(transaction, "insert into ex_int_med_element_list (parent_id, element_id) SELECT a.drug_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end) FROM ex_int_med_drug_list AS a LEFT OUTER JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    // Cross product of the two element lists, excluding pairs with the same
                    // element id even when the elements come from different parents. Example:
                    // single drugs A and B give (A, B) and (B, A). n elements give n×(n−1) rows.
                    await db.ExecuteNonQuery(transaction, "insert into ex_int_permutation (med_parent_id, med_element_id, interest_parent_id, interest_element_id ) SELECT a.parent_id, a.element_id, b.parent_id, b.element_id FROM ex_int_med_element_list AS a, ex_int_interest_element_list AS b WHERE ((a.element_id<>b.element_id))");

                    // The med element is looked up as drug_id_1 and the interest element as
                    // drug_id_2. Because both orders exist, an interaction stored in either order
                    // is found, and one stored both ways is reported twice. The WHERE test on
                    // inter.severity_id removes the rows the LEFT JOIN left unmatched, so only
                    // severity-3 interactions are inserted.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_response (interest_parent_id, interest_element_id, med_parent_id, med_element_id, severity_desc, int_id, int_description) SELECT distinct perm.interest_parent_id, perm.interest_element_id, perm.med_parent_id, perm.med_element_id, sev.severity_desc, des.int_id, des.int_description FROM ex_int_permutation as perm LEFT JOIN int_drug_interactions as inter ON perm.med_element_id = inter.drug_id_1 AND perm.interest_element_id = drug_id_2 LEFT JOIN int_interaction_description as des ON inter.int_id = des.int_id LEFT JOIN multum_severity as sev ON inter.severity_id = sev.severity_id WHERE perm.med_element_id != perm.interest_element_id AND inter.severity_id = 3");
                    transaction.Commit();
                }

                // Rows whose severity_id has no multum_severity entry have a null severity_desc
                // and are filtered out here. The return awaits inside the try block, so the
                // semaphore is released only after this read finishes.
                return await db.ExecuteQuery(connection, "result", "SELECT * FROM ex_int_response WHERE severity_desc IS NOT NULL");
            }
            finally
            {
                tempTableSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns a stopwatch that is already running, to be passed to Stop.
        /// </summary>
        private static Stopwatch Start()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            return sw;
        }

        /// <summary>
        /// Stops the stopwatch and appends one line to logPath: the label, the elapsed milliseconds
        /// and the SQL, plus the parameters joined with ":" when there are any. Returns the elapsed
        /// milliseconds.
        /// </summary>
        private static double Stop(Stopwatch sw, string log, string sql, params object[] parameters)
        {
            sw.Stop();
            double duration = sw.Elapsed.TotalMilliseconds;

            // OpenOrCreate with write access does not truncate an existing file and starts writing
            // at offset 0.
            using (FileStream fs = File.Open(logPath, FileMode.OpenOrCreate, FileAccess.Write))
            {
                string logString;
                if (parameters.Length > 0)
                {
                    logString = log + ": " + duration + ":" + sql + ":" + String.Join(":",parameters) + "\n";
                }
                else
                {
                    logString = log + ": " + duration + ":" + sql + "\n";
                }
                // Moving to the end of the file makes this write an append. Without it, each line
                // would overwrite the start of the file.
                fs.Position = fs.Length;
                // ASCII encoding gives one byte per character, so logString.Length matches the
                // byte count. Characters outside ASCII are written as '?'.
                fs.Write(Encoding.ASCII.GetBytes(logString),0,logString.Length);
            }

            return duration;
        }

        /// <summary>
        /// Checks current drugs (drugIds) against known allergies, given as allergy category ids
        /// and allergic drug ids. It tests four levels in turn: same element, shared category,
        /// shared class of different categories, and category-to-class. Returns combined rows with
        /// duplicates removed. Pairs that match at one level are deleted before the next level is
        /// built, so a pair is reported at its closest level only.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryDrugAllergyInteractions(
            this SQLite2JsonDb db,
            long[] alrCategoryIds,
            string[] alrDrugIds,
            string[] drugIds)
        {
            // The same semaphore guards this check because it drops ex_int_interest_drug_list, a
            // table name the other interaction checks also use.
            await tempTableSemaphore.WaitAsync();
            
            try
            {
                var connection = db.GetConnection();
                using (var transaction = connection.BeginTransaction())
                {
                    // Every table is dropped and recreated empty, so rows from an earlier call on
                    // this connection cannot reach this result.
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_allergic_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_allergic_category_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_med_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_allergic_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_med_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_drug_permutation");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_category_permutation");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_drug_category_permutation");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_drug_class_permutation");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_category_class_permutation");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_drug_response");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_drug_response_temp");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_drug_class_response");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_drug_category_response");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_category_response");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_category_class_response");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_alr_response");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_interest_drug_list");

                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_allergic_drug_list (drug_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_allergic_category_list (alr_category_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_med_drug_list (drug_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_allergic_element_list (parent_id text,element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_med_element_list (parent_id text,element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_drug_permutation (interest_parent_id text, interest_element_id text,allergy_parent_id text,allergy_element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_category_permutation (interest_parent_id text, interest_element_id text, interest_category_id integer, allergy_category_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_drug_category_permutation (interest_parent_id text, interest_element_id text, interest_category_id integer, allergy_parent_id text, allergy_element_id text, allergy_category_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_drug_class_permutation (interest_parent_id text, interest_element_id text, interest_category_id integer, interest_class_id integer,allergy_parent_id text,allergy_element_id text, allergy_category_id integer, allergy_class_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_category_class_permutation (interest_parent_id text, interest_element_id text, interest_category_id integer, interest_class_id integer,allergy_category_id integer, allergy_class_id integer)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_drug_response (interest_parent_id text, interest_element_id text, allergy_parent_id text, allergy_element_id text, interaction_type_id text, interaction_text text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_drug_response_temp (interest_parent_id text, interest_element_id text, allergy_parent_id text, allergy_element_id text, interaction_type_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_drug_class_response (interest_parent_id text,interest_element_id text,interest_category_id integer,allergy_parent_id text,allergy_element_id text,allergy_category_id integer,interaction_type_id integer,interaction_text text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_drug_category_response (interest_parent_id text,interest_element_id text,interest_category_id integer,allergy_parent_id text,allergy_element_id text,allergy_category_id integer,interaction_type_id integer,interaction_text text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_category_response (interest_parent_id text,interest_element_id text,interest_category_id integer,allergy_category_id integer,interaction_type_id integer,interaction_text text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_category_class_response (interest_parent_id text,interest_element_id text,interest_category_id integer,allergy_category_id integer,interaction_type_id integer,interaction_text text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_alr_response (interaction_text text,drug_id text,parent_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_interest_drug_list (drug_id text)");

                    // Duplicates are kept. An empty category list leaves the category permutation
                    // table empty, so the category and category-class results are then empty too.
                    foreach (var alrCategoryId in alrCategoryIds)
                    {
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_allergic_category_list (alr_category_id) values ( @AlrCategoryId )", "@AlrCategoryId", alrCategoryId);
                    }

                    foreach (var alrDrugId in alrDrugIds)
                    {
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_allergic_drug_list (drug_id) values ( @DrugId )", "@DrugId", alrDrugId);
                    }

                    // An empty drugIds leaves every permutation table empty, so the method returns
                    // an empty list.
                    foreach (var drugId in drugIds)
                    {
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_med_drug_list (drug_id) values (@DrugId)", "@DrugId", drugId);
                    }

                    // Expands allergic drugs into their elements. After expansion, parent_id
                    // equals element_id exactly when the drug had no combination member rows. The
                    // response rules below depend on this.
                    await db.ExecuteNonQuery(transaction, "Insert INTO ex_alr_allergic_element_list (parent_id, element_id) SELECT a.drug_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end) FROM ex_alr_allergic_drug_list AS a LEFT JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    // Same expansion for the current drugs. These rows become the "interest" side
                    // of every permutation.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_med_element_list (parent_id,element_id) SELECT a.drug_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end) FROM ex_alr_med_drug_list AS a LEFT JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    // Cross product of current-drug elements and allergic-drug elements. Example:
                    // 3 interest elements and 2 allergy elements give 6 rows.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_permutation (interest_parent_id,interest_element_id,allergy_parent_id,allergy_element_id) SELECT a.parent_id, a.element_id, b.parent_id, b.element_id FROM ex_alr_med_element_list AS a, ex_alr_allergic_element_list AS b");
                    // For each current-drug element, pairs each of its allergy categories with
                    // every listed allergy category. The comma before the join is a cross join
                    // with the category list. Elements without a category mapping drop out.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_permutation (interest_parent_id,interest_element_id,interest_category_id,allergy_category_id) SELECT a.parent_id, a.element_id, b.alr_category_id, c.alr_category_id FROM ex_alr_allergic_category_list AS c, ex_alr_med_element_list AS a INNER JOIN alr_category_drug_map AS b ON a.element_id = b.drug_id");

                    // Same-element matches are split into four interaction types by whether each
                    // side came from a combination. Type 1 is both single, type 6 is interest from
                    // a combination, type 11 is allergy from a combination, and type 16 is both.
                    // This type-1 step writes to a temp table and uses only text-map rows with a
                    // null alr_category_id.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_response_temp (interest_parent_id, interest_element_id, allergy_parent_id, allergy_element_id, interaction_type_id) SELECT DISTINCT a.interest_parent_id, a.interest_element_id, a.allergy_parent_id, a.allergy_element_id, c.interaction_type_id FROM ex_alr_drug_permutation AS a, alr_text_map AS c WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_element_id)=a.allergy_element_id) AND ((a.allergy_parent_id)=a.allergy_element_id) AND ((c.interaction_type_id)=1) AND ((c.alr_category_id) Is Null))");
                    // Adds text to the type-1 rows by matching interaction_type_id to
                    // alr_interaction_text.interaction_text_id. Rows with no such text are dropped
                    // by the inner join.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_response (interest_parent_id, interest_element_id, allergy_parent_id, allergy_element_id, interaction_type_id, interaction_text) SELECT ex_alr_drug_response_temp.interest_parent_id, ex_alr_drug_response_temp.interest_element_id, ex_alr_drug_response_temp.allergy_parent_id, ex_alr_drug_response_temp.allergy_element_id, ex_alr_drug_response_temp.interaction_type_id, alr_interaction_text.interaction_text FROM ex_alr_drug_response_temp INNER JOIN alr_interaction_text ON ex_alr_drug_response_temp.interaction_type_id = alr_interaction_text.interaction_text_id");
                    // Type 6: the current drug is a combination containing the allergic single
                    // drug.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_response (interest_parent_id, interest_element_id, allergy_parent_id, allergy_element_id, interaction_type_id, interaction_text) SELECT a.interest_parent_id, a.interest_element_id, a.allergy_parent_id, a.allergy_element_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_permutation AS a, alr_interaction_text AS b INNER JOIN alr_text_map AS c ON b.interaction_text_id = c.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_element_id)=a.allergy_element_id) AND ((a.allergy_parent_id)=a.allergy_element_id) AND ((c.interaction_type_id)=6) AND ((c.alr_category_id) Is Null))");
                    // Type 11: the current single drug is a member of the allergic combination.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_response ( interest_parent_id, interest_element_id, allergy_parent_id, allergy_element_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.allergy_parent_id, a.allergy_element_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_permutation AS a, alr_interaction_text AS b INNER JOIN alr_text_map AS c ON b.interaction_text_id = c.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_element_id)=a.allergy_element_id) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=11) AND ((c.alr_category_id) Is Null))");
                    // Type 16: both sides are combinations that share this element.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_response ( interest_parent_id, interest_element_id, allergy_parent_id, allergy_element_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.allergy_parent_id, a.allergy_element_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_permutation AS a, alr_interaction_text AS b, alr_text_map AS c WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_element_id)=a.allergy_element_id) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=16) AND ((c.alr_category_id) Is Null) AND ((c.interaction_text_id)=b.interaction_text_id))");

                    // Removes same-element pairs so that only pairs of different elements go on to
                    // the category comparison.
                    await db.ExecuteNonQuery(transaction, "DELETE FROM ex_alr_drug_permutation WHERE interest_element_id=allergy_element_id");

                    // Expands each remaining pair into every combination of the interest element's
                    // categories and the allergy element's categories. Pairs where either element
                    // has no category drop out.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_permutation (interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id,allergy_element_id,allergy_category_id) SELECT a.interest_parent_id, a.interest_element_id, b.alr_category_id, a.allergy_parent_id, a.allergy_element_id, c.alr_category_id FROM (ex_alr_drug_permutation AS a INNER JOIN alr_category_drug_map AS b ON a.interest_element_id = b.drug_id) INNER JOIN alr_category_drug_map AS c ON a.allergy_element_id = c.drug_id");

                    // Type 2 covers a shared category with both sides single. Each type here runs
                    // two inserts. The first uses text tied to the shared category. The second
                    // uses generic text only for categories that have no specific text of that
                    // type. So a pair never gets both.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, b.interaction_type_id, c.interaction_text FROM ex_alr_drug_category_permutation AS a, alr_text_map AS b, alr_interaction_text AS c WHERE a.interest_parent_id = a.interest_element_id and b.interaction_type_id = 2 and a.interest_category_id = b.alr_category_id and b.interaction_text_id = c.interaction_text_id and a.allergy_parent_id = a.allergy_element_id and a.interest_category_id = a.allergy_category_id");
                    // Fallback for type 2: generic text, used only when the category has no type-2
                    // text of its own.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, b.interaction_type_id, c.interaction_text FROM ex_alr_drug_category_permutation AS a, alr_text_map AS b, alr_interaction_text AS c WHERE a.interest_category_id = a.allergy_category_id AND a.interest_parent_id = a.interest_element_id AND b.interaction_type_id = 2 AND a.interest_category_id not in (select alr_category_id from alr_text_map where interaction_type_id = 2 and alr_category_id IS NOT NULL) AND b.alr_category_id is null AND a.allergy_parent_id = a.allergy_element_id AND b.interaction_text_id = c.interaction_text_id");
                    // Type 7: interest from a combination, allergy single, with text tied to the
                    // category.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, b.interaction_type_id, c.interaction_text FROM (ex_alr_drug_category_permutation AS a INNER JOIN alr_text_map AS b ON a.interest_category_id = b.alr_category_id) INNER JOIN alr_interaction_text AS c ON b.interaction_text_id = c.interaction_text_id WHERE a.interest_parent_id <> a.interest_element_id AND a.interest_category_id = a.allergy_category_id AND a.allergy_parent_id = a.allergy_element_id AND b.interaction_type_id  = 7");
                    // Fallback for type 7, for categories without their own type-7 text.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_category_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE c.alr_category_id is null AND a.interest_category_id NOT IN  (SELECT alr_category_id FROM alr_text_map WHERE alr_category_id IS NOT NULL AND interaction_type_id = 7) AND a.interest_category_id = a.allergy_category_id  AND a.interest_parent_id <> a.interest_element_id AND a.allergy_parent_id = a.allergy_element_id AND c.interaction_type_id = 7");
                    // Type 12: interest single, allergy from a combination, with text tied to the
                    // category.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_drug_category_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_category_id)=a.allergy_category_id) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=12))");
                    // Fallback for type 12.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_category_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_category_id)=a.allergy_category_id And (a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 12 and alr_category_id IS NOT NULL)) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=12) AND ((c.alr_category_id) Is Null))");
                    // Type 17: both sides from combinations, with text tied to the category.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_drug_category_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_category_id)=a.allergy_category_id) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=17))");
                    // Fallback for type 17.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_category_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_category_id)=a.allergy_category_id And (a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 17 and alr_category_id IS NOT NULL)) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=17) AND ((c.alr_category_id) Is Null))");

                    // Removes same-category pairs so that only pairs with different categories are
                    // compared by class.
                    await db.ExecuteNonQuery(transaction, "DELETE FROM ex_alr_drug_category_permutation WHERE interest_category_id=allergy_category_id");

                    // Maps both categories of each remaining pair to their classes, giving one row
                    // for each pair of classes. Categories without a class mapping drop out.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_permutation (interest_parent_id, interest_element_id, interest_category_id, interest_class_id, allergy_parent_id, allergy_element_id, allergy_category_id, allergy_class_id ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, b.class_id AS interest_class_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.class_id AS allergy_class_id FROM (ex_alr_drug_category_permutation AS a INNER JOIN alr_category_class_map AS b ON a.interest_category_id = b.alr_category_id) INNER JOIN alr_category_class_map AS c ON a.allergy_category_id = c.alr_category_id");

                    // Class level uses types 3, 8, 13 and 18 for the same four combination cases,
                    // when both sides share a class. Each type uses the same pattern of
                    // category-specific text first and generic text as fallback.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_drug_class_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.allergy_parent_id)=a.allergy_element_id) AND ((c.interaction_type_id)=3) AND ((a.interest_class_id)=a.allergy_class_id))");
                    // Fallback for type 3.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_class_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 3 and alr_category_id IS NOT NULL)) AND ((a.allergy_parent_id)=a.allergy_element_id) AND ((c.interaction_type_id)=3) AND ((a.interest_class_id)=a.allergy_class_id) AND ((c.alr_category_id) Is Null))");
                    // Type 8: interest from a combination, allergy single, same class.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_drug_class_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.allergy_parent_id)=a.allergy_element_id) AND ((c.interaction_type_id)=8) AND ((a.interest_class_id)=a.allergy_class_id))");
                    // Fallback for type 8.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_class_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 8 and alr_category_id IS NOT NULL)) AND ((a.allergy_parent_id)=a.allergy_element_id) AND ((c.interaction_type_id)=8) AND ((a.interest_class_id)=a.allergy_class_id) AND ((c.alr_category_id) Is Null))");
                    // Type 13: interest single, allergy from a combination, same class.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_drug_class_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=13) AND ((a.interest_class_id)=a.allergy_class_id))");
                    // Fallback for type 13.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_class_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 13 and alr_category_id IS  NOT NULL)) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=13) AND ((a.interest_class_id)=a.allergy_class_id) AND ((c.alr_category_id) Is Null))");
                    // Type 18: both sides from combinations, same class.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_drug_class_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=18) AND ((a.interest_class_id)=a.allergy_class_id))");
                    // Fallback for type 18.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_drug_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_parent_id, allergy_element_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_parent_id, a.allergy_element_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_drug_class_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 18 and alr_category_id IS  NOT NULL)) AND ((a.allergy_parent_id)<>a.allergy_element_id) AND ((c.interaction_type_id)=18) AND ((a.interest_class_id)=a.allergy_class_id) AND ((c.alr_category_id) Is Null))");

                    // Category allergies have no parent drug on the allergy side, so only the
                    // interest side is split. Type 4 applies when the current drug is single and
                    // type 9 when it comes from a combination, and the category must equal the
                    // listed allergy category.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_category_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_category_id)=a.allergy_category_id And (a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 4 and alr_category_id IS NOT NULL)) AND ((c.interaction_type_id)=4) AND ((c.alr_category_id) Is Null))");
                    // Fallback for type 4: generic text for categories without their own type-4
                    // text.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_category_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=[a].[interest_element_id]) AND ((a.interest_category_id)=[a].[allergy_category_id] And (a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 4 and alr_category_id IS NOT NULL)) AND ((c.interaction_type_id)=4) AND ((c.alr_category_id) Is Null))");
                    // Type 9: the current drug comes from a combination and one element's category
                    // equals an allergy category.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_category_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_category_id)=a.allergy_category_id) AND ((c.interaction_type_id)=9))");
                    // Fallback for type 9.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_category_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_category_id)=a.allergy_category_id And (a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 9 and alr_category_id IS NOT NULL)) AND ((c.interaction_type_id)=9) AND ((c.alr_category_id) Is Null))");

                    // Removes equal-category pairs before comparing the remaining categories by
                    // class.
                    await db.ExecuteNonQuery(transaction, "DELETE FROM ex_alr_category_permutation WHERE interest_category_id=allergy_category_id");

                    // Maps both categories to their classes, so a shared class can be found
                    // between different categories.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_class_permutation (interest_parent_id, interest_element_id, interest_category_id, interest_class_id,allergy_category_id, allergy_class_id) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, b.class_id AS interest_class_id, a.allergy_category_id, c.class_id AS allergy_class_id FROM (ex_alr_category_permutation AS a INNER JOIN alr_category_class_map AS b ON a.interest_category_id = b.alr_category_id) INNER JOIN alr_category_class_map AS c ON a.allergy_category_id = c.alr_category_id");

                    // Type 5: a single current drug whose category shares a class with an allergy
                    // category.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_class_response (interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_category_class_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((c.interaction_type_id)=5) AND ((a.interest_class_id)=a.allergy_class_id))");
                    // Fallback for type 5.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_category_class_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)=a.interest_element_id) AND ((a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 5 and alr_category_id IS  NOT NULL)) AND ((c.interaction_type_id)=5) AND ((a.interest_class_id)=a.allergy_class_id) AND ((c.alr_category_id) Is Null))");
                    // Type 10: the same test for a current drug that comes from a combination.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM (ex_alr_category_class_permutation AS a INNER JOIN alr_text_map AS c ON a.interest_category_id = c.alr_category_id) INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((c.interaction_type_id)=10) AND ((a.interest_class_id)=a.allergy_class_id))");
                    // Fallback for type 10.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_alr_category_class_response ( interest_parent_id, interest_element_id, interest_category_id, allergy_category_id, interaction_type_id, interaction_text ) SELECT a.interest_parent_id, a.interest_element_id, a.interest_category_id, a.allergy_category_id, c.interaction_type_id, b.interaction_text FROM ex_alr_category_class_permutation AS a, alr_text_map AS c INNER JOIN alr_interaction_text AS b ON c.interaction_text_id = b.interaction_text_id WHERE (((a.interest_parent_id)<>a.interest_element_id) AND ((a.interest_category_id) Not In (select alr_category_id from alr_text_map where interaction_type_id = 10 and alr_category_id IS NOT NULL)) AND ((c.interaction_type_id)=10) AND ((a.interest_class_id)=a.allergy_class_id) AND ((c.alr_category_id) Is Null))");

                    // The reads below run after the commit, on the same connection, still inside
                    // the semaphore.
                    transaction.Commit();
                }

                // Looks up the function-16 name for each of the four ids and adds the interaction
                // type description. If any of the four ids has no name mapping, the row is
                // dropped.
                var drugResponses = (await db.ExecuteQuery(connection, "response", "SELECT distinct a.interaction_text,c.drug_name AS interest_parent, e.drug_name AS interest_child,    g.drug_name AS allergy_parent, i.drug_name AS allergy_child, k.interaction_description, COALESCE(b.drug_id, f.drug_id) AS drug_id FROM ex_alr_drug_response AS A, multum_drug_name_map AS b, multum_drug_name AS c, multum_drug_name_map AS d,\t  multum_drug_name AS e, multum_drug_name_map AS f, multum_drug_name AS g, multum_drug_name_map AS h, multum_drug_name AS i, alr_interaction_type AS k WHERE a.interest_parent_id = b.drug_id and b.function_id = 16 and b.drug_synonym_id = c.drug_synonym_id   and a.interest_element_id = d.drug_id and d.function_id = 16 and d.drug_synonym_id = e.drug_synonym_id   and a.allergy_parent_id = f.drug_id and f.function_id = 16 and f.drug_synonym_id = g.drug_synonym_id   and a.allergy_element_id = h.drug_id and h.function_id = 16 and h.drug_synonym_id = i.drug_synonym_id   and k.interaction_type_id = a.interaction_type_id")).ToList();

                // Same lookups as the same-element query, plus both category descriptions, for the
                // shared-category results.
                var drugCategoryResponses = (await db.ExecuteQuery(connection, "response", "SELECT distinct a.interaction_text,c.drug_name AS interest_parent, e.drug_name AS interest_child, l.category_description AS interest_category, g.drug_name AS allergy_parent, i.drug_name AS allergy_child,  m.category_description AS allergy_category, k.interaction_description, COALESCE(b.drug_id, f.drug_id) AS drug_id FROM ex_alr_drug_category_response AS A, multum_drug_name_map AS b, multum_drug_name AS c, multum_drug_name_map AS d,    multum_drug_name AS e, multum_drug_name_map AS f, multum_drug_name AS g, multum_drug_name_map AS h,    multum_drug_name AS i, alr_interaction_type AS k, alr_category AS l, alr_category AS m WHERE a.interest_category_id = l.alr_category_id and a.allergy_category_id = m.alr_category_id and a.interest_parent_id = b.drug_id and b.function_id = 16 and b.drug_synonym_id = c.drug_synonym_id and a.interest_element_id = d.drug_id and d.function_id = 16 and d.drug_synonym_id = e.drug_synonym_id and a.allergy_parent_id = f.drug_id and f.function_id = 16 and f.drug_synonym_id = g.drug_synonym_id and a.allergy_element_id = h.drug_id and h.function_id = 16 and h.drug_synonym_id = i.drug_synonym_id and k.interaction_type_id = a.interaction_type_id")).ToList();

                // Same shape as the category query, for the shared-class results. The categories
                // shown are the two different categories whose classes matched.
                var drugClassResponses = (await db.ExecuteQuery(connection, "response", "SELECT distinct a.interaction_text,c.drug_name AS interest_parent, e.drug_name AS interest_child,   l.category_description AS interest_category, g.drug_name AS allergy_parent, i.drug_name AS allergy_child,   m.category_description AS allergy_category, k.interaction_description, COALESCE(b.drug_id, f.drug_id) AS drug_id FROM ex_alr_drug_class_response AS A, multum_drug_name_map AS b, multum_drug_name AS c, multum_drug_name_map AS d,   multum_drug_name AS e, multum_drug_name_map AS f, multum_drug_name AS g, multum_drug_name_map AS h,   multum_drug_name AS i, alr_interaction_type AS k, alr_category AS l, alr_category AS m WHERE a.interest_category_id = l.alr_category_id and a.allergy_category_id = m.alr_category_id   and a.interest_parent_id = b.drug_id and b.function_id = 16 and b.drug_synonym_id = c.drug_synonym_id   and a.interest_element_id = d.drug_id and d.function_id = 16 and d.drug_synonym_id = e.drug_synonym_id   and a.allergy_parent_id = f.drug_id and f.function_id = 16 and f.drug_synonym_id = g.drug_synonym_id   and a.allergy_element_id = h.drug_id and h.function_id = 16 and h.drug_synonym_id = i.drug_synonym_id   and k.interaction_type_id = a.interaction_type_id")).ToList();

                // These rows have names only for the interest side, and drug_id is the current
                // drug's parent id.
                var categoryClassResponses = (await db.ExecuteQuery(connection, "response", "SELECT distinct a.interaction_text, c.drug_name AS interest_parent, e.drug_name AS interest_child, l.category_description AS interest_category, m.category_description AS allergy_category, k.interaction_description, b.drug_id FROM ex_alr_category_class_response AS A, multum_drug_name_map AS b, multum_drug_name AS c, multum_drug_name_map AS d,   multum_drug_name AS e, alr_interaction_type AS k, alr_category AS l, alr_category AS m WHERE a.interest_category_id = l.alr_category_id and a.allergy_category_id = m.alr_category_id and a.interest_parent_id = b.drug_id and b.function_id = 16 and b.drug_synonym_id = c.drug_synonym_id and a.interest_element_id = d.drug_id and d.function_id = 16 and d.drug_synonym_id = e.drug_synonym_id and k.interaction_type_id = a.interaction_type_id")).ToList();

                // Same shape as the category-class query, for current-drug categories that equal a
                // listed allergy category.
                var categoryResponses = (await db.ExecuteQuery(connection, "response", "SELECT distinct a.interaction_text,c.drug_name AS interest_parent, e.drug_name AS interest_child,  l.category_description AS interest_category,m.category_description AS allergy_category,  k.interaction_description, b.drug_id FROM ex_alr_category_response AS A, multum_drug_name_map AS b, multum_drug_name AS c, multum_drug_name_map AS d,    multum_drug_name AS e, alr_interaction_type AS k, alr_category AS l, alr_category AS m WHERE a.interest_category_id = l.alr_category_id and a.allergy_category_id = m.alr_category_id and a.interest_parent_id = b.drug_id and b.function_id = 16 and b.drug_synonym_id = c.drug_synonym_id and a.interest_element_id = d.drug_id and d.function_id = 16 and d.drug_synonym_id = e.drug_synonym_id and k.interaction_type_id = a.interaction_type_id")).ToList();

                // The order of Concat sets which row survives deduplication: same element, then
                // category, then class, then category-class, then category.
                var response = drugResponses.Concat(drugCategoryResponses);
                response = response.Concat(drugClassResponses);
                response = response.Concat(categoryClassResponses);
                response = response.Concat(categoryResponses);
                // Rows that agree on these seven fields collapse to the first one. GroupBy keeps
                // groups in the order they first appear, so the concatenation order is preserved.
                response = response
                    .GroupBy(x=>new
                    {
                        interaction_text=x["interaction_text"],
                        interest_parent=x["interest_parent"],
                        interest_child=x["interest_child"],
                        interest_category=x["interest_category"],
                        allergy_category=x["allergy_category"],
                        interaction_description=x["interaction_description"],
                        drug_id=x["drug_id"]
                    })
                    .Select(y=>y.First());

                // ToList runs the grouping here, before the semaphore is released in finally, and
                // hands back a finished list.
                return response.ToList();
            }
            finally
            {
                tempTableSemaphore.Release();
            }
        }

        /// <summary>
        /// Finds severity-3 interactions whose drug_id_2 starts with "food", between the given
        /// drugs and the literal id 'food'. Each row gets the fixed label 'Major Drug Interaction'
        /// instead of a severity lookup.
        /// </summary>
        public static async Task<IEnumerable<SQLite2JsonObject>> QueryDrugFoodInteractions(
        this SQLite2JsonDb db, string[] drugIds)
        {
            // Shares the semaphore with the drug-drug check, which builds tables with the same
            // ex_int_ names.
            await tempTableSemaphore.WaitAsync();
            try
            {
                var connection = db.GetConnection();
                using (var transaction = connection.BeginTransaction())
                {

                    // The drops clear tables that the drug-drug check may have left on this
                    // connection, so the CREATE statements below succeed.
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_med_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_med_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_interest_drug_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_interest_element_list");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_permutation");
                    await db.ExecuteNonQuery(transaction, "DROP TABLE IF EXISTS ex_int_response");

                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_med_drug_list (drug_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_med_element_list (parent_id text, element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_interest_drug_list (drug_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_interest_element_list (parent_id text, element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_permutation (med_parent_id text, med_element_id text, interest_parent_id text, interest_element_id text)");
                    await db.ExecuteNonQuery(transaction, "CREATE TEMPORARY TABLE ex_int_response (interest_parent_id text, interest_element_id text, med_parent_id text, med_element_id text, severity_desc text, int_id integer, int_description text)");

                    // The interest side holds the given drugs plus 'food'. The med side holds only
                    // the drugs.
                    foreach (var drugId in drugIds)
                    {
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_interest_drug_list (drug_id) values (@DrugId)", "@DrugId", drugId);
                    }

                    // 'food' goes through the same combination expansion as the drugs, then pairs
                    // with every med element.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_interest_drug_list (drug_id) values ('food')");

                    foreach (var drugId in drugIds)
                    {
                        await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_med_drug_list (drug_id) values (@DrugId)", "@DrugId", drugId);
                    }

                    // Expansion of the interest list, including the 'food' row.
                    await db.ExecuteNonQuery(transaction, "insert into ex_int_interest_element_list (parent_id, element_id) SELECT a.drug_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end) FROM ex_int_interest_drug_list AS a LEFT OUTER JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    await db.ExecuteNonQuery(transaction, "insert into ex_int_med_element_list (parent_id, element_id) SELECT a.drug_id AS parent_id, (case when b.member_drug_id is NULL then a.drug_id else b.member_drug_id end) AS element_id FROM ex_int_med_drug_list AS a LEFT OUTER JOIN multum_combination_drug AS b ON a.drug_id = b.drug_id");

                    // All pairs of different elements. With drugs A and B this gives (A, B), (A,
                    // food), (B, A) and (B, food).
                    await db.ExecuteNonQuery(transaction, "insert into ex_int_permutation (med_parent_id, med_element_id,interest_parent_id, interest_element_id)  SELECT a.parent_id, a.element_id, b.parent_id, b.element_id  FROM ex_int_med_element_list AS a, ex_int_interest_element_list AS b  WHERE a.element_id<>b.element_id");

                    // Matches interactions stored with the med element as drug_id_1 and the
                    // interest element as drug_id_2. The WHERE tests on drug_id_2 and severity
                    // turn the LEFT JOINs into required matches, so unmatched pairs are dropped.
                    // LIKE 'food%' ignores ASCII case.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_response ( interest_parent_id, interest_element_id, med_parent_id, med_element_id, severity_desc, int_id, int_description)  SELECT distinct ex_int_permutation.interest_parent_id, ex_int_permutation.interest_element_id, ex_int_permutation.med_parent_id, ex_int_permutation.med_element_id,  'Major Drug Interaction', int_drug_interactions.int_id, int_interaction_description.int_description  FROM ex_int_permutation  LEFT OUTER JOIN int_drug_interactions  ON   (ex_int_permutation.interest_element_id = int_drug_interactions.drug_id_2)   AND (ex_int_permutation.med_element_id = int_drug_interactions.drug_id_1)  LEFT OUTER JOIN int_interaction_description ON int_drug_interactions.int_id = int_interaction_description.int_id  WHERE int_drug_interactions.drug_id_2 like 'food%'  AND int_drug_interactions.severity_id = 3");

                    // Tries the opposite direction, with the interest element as drug_id_1 and the
                    // med element as drug_id_2. drug_id_2 must still start with "food". This
                    // insert has no DISTINCT, so repeated joins can add duplicate rows.
                    await db.ExecuteNonQuery(transaction, "INSERT INTO ex_int_response ( interest_parent_id, interest_element_id, med_parent_id, med_element_id, severity_desc, int_id, int_description)  SELECT ex_int_permutation.interest_parent_id, ex_int_permutation.interest_element_id, ex_int_permutation.med_parent_id, ex_int_permutation.med_element_id,  'Major Drug Interaction', int_drug_interactions.int_id, int_interaction_description.int_description  FROM ex_int_permutation  LEFT OUTER JOIN int_drug_interactions ON  (ex_int_permutation.interest_element_id = int_drug_interactions.drug_id_1) AND (ex_int_permutation.med_element_id = int_drug_interactions.drug_id_2)  LEFT OUTER JOIN int_interaction_description ON int_drug_interactions.int_id = int_interaction_description.int_id  WHERE int_drug_interactions.drug_id_2 like 'food%'  AND int_drug_interactions.severity_id = 3");
                    transaction.Commit();
                    // The read runs before the transaction is disposed and before finally releases
                    // the semaphore.
                    return await db.ExecuteQuery(connection, "response", "SELECT * FROM ex_int_response");

                }
            }
            finally
            {
                tempTableSemaphore.Release();
            }
            
        }
    }
}
