/*
 * Maps client object classes to SQLite tables, and each relationship name to the column that
 * stores the link, loading the whole map from XML in FromXml. The JSON transaction code looks
 * entities up by name and uses each child's Column, Table and MapToChildColumn to pick which row
 * to update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SQLite2Json {
	public class RestEntityDefinition {
		public class DefinitionEntity {
			public string Table { get; set; }
			public string Name { get; set; }

			public List<DefinitionEntityChild> Children { get; set; }
	
			/// <summary>
			/// Built lazily from Children on each read, so it always reflects the current list.
			/// </summary>
			public IEnumerable<string> RelationshipNames {
				get {
					return Children.Select(x => x.Name);
				}
			}

			public DefinitionEntity() {
				Children = new List<DefinitionEntityChild>();
			}
		}

		public class DefinitionEntityChild {
			public string Name { get; set; }
			public string Table { get; set; }
			public string Column { get; set; }
			/// <summary>
			/// When true, the link column is on the child's row in this Table; when false, it is on
			/// the parent entity's table.
			/// </summary>
			public bool MapToChildColumn { get; set; }

			public DefinitionEntityChild() {
				MapToChildColumn = false;
			}
		}

		public List<DefinitionEntity> Entities { get; set; }

		public RestEntityDefinition() {
			Entities = new List<DefinitionEntity>();
		}

		/// <summary>
		/// Matches the name exactly and case-sensitively and returns the first match, or null when
		/// no entity has that name.
		/// </summary>
		public DefinitionEntity GetEntity(string objectClass) {
			return Entities.Where(x => x.Name == objectClass).FirstOrDefault();
		}

        public static RestEntityDefinition FromXml(Stream xml)
        {
            var result = new RestEntityDefinition();

            var doc = XDocument.Load(xml);

            // Every direct child of the root is read as an entity, whatever its element name. A
            // root not named entitiesdef makes Element return null, and the call throws.
            var els = doc.Element("entitiesdef").Elements();

            foreach (var entity in els)
            {
                var entityDefinition = new DefinitionEntity();

                // Each entity needs name and table elements, and each child a name attribute; a
                // missing one gives a null element and throws on Value.
                var name = entity.Element("name").Value;
                var table = entity.Element("table").Value;

                entityDefinition.Name = name;
                entityDefinition.Table = table;

                var childEls = entity.Elements().Where(x => x.Name == "child");

                foreach (var child in childEls)
                {
                    var definitionChild = new DefinitionEntityChild();

                    var childName = child.Attribute("name").Value;

                    definitionChild.Name = childName;

                    // mapToChildColumn takes precedence, and mapsToChildColumn is read only when
                    // the first is absent. Only the exact lowercase "true" counts, so "True" or a
                    // missing attribute gives false.
                    var mapToChildColumn = child.Attribute("mapToChildColumn") != null ?
                   child.Attribute("mapToChildColumn").Value == "true" :
                   child.Attribute("mapsToChildColumn")?.Value == "true";

                    definitionChild.MapToChildColumn = mapToChildColumn;

                    var cEl = child.Element("column");
                    // Column and table are optional and stay null when their elements are missing.
                    definitionChild.Column = cEl == null ? null : cEl.Value;

                    var tEl = child.Element("table");
                    definitionChild.Table = tEl == null ? null : tEl.Value;

                    entityDefinition.Children.Add(definitionChild);

                }

                result.Entities.Add(entityDefinition);
            }

            return result;
        }
    }
}
