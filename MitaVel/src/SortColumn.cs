/*
 * Keeps a column name with a sort direction and exposes that direction in three interchangeable
 * forms: the SortTypes enum, an integer code and a one-letter database code. Sort is the only
 * stored state; id and SortDB are computed views that read and write it.
 */
namespace MitaVel {
    public class SortColumn {
        public enum SortTypes {
            None = 0,
            Ascending = 1,
            Descending = 2
        }

        public string Name { get; set; }

        /// <summary>
        /// Maps 1 and 2 to Ascending and Descending; any other value, such as 0, -1 or 7, sets
        /// None, so reading back after setting 7 gives 0.
        /// </summary>
        public int id {
            get {
                switch (Sort) {
                    case SortTypes.Ascending:
                        return 1;
                    case SortTypes.Descending:
                        return 2;
                    default:
                        return 0;
                }
            }
            set {
                switch (value) {
                    case 1:
                        Sort = SortTypes.Ascending;
                        break;
                    case 2:
                        Sort = SortTypes.Descending;
                        break;
                    default:
                        Sort = SortTypes.None;
                        break;
                }
            }
        }
        public SortTypes Sort { get; set; }

        public string SortDB {
            get {
                switch (Sort) {
                    case SortTypes.Ascending:
                        return "A";
                    case SortTypes.Descending:
                        return "D";
                    default:
                        return "N";
                }
            }
            set {
                // The match is case-sensitive: "a" or "Asc" falls to the default and sets None,
                // which then reads back as "N".
                switch (value) {
                    case "A":
                        Sort = SortTypes.Ascending;
                        break;
                    case "D":
                        Sort = SortTypes.Descending;
                        break;
                    default:
                        Sort = SortTypes.None;
                        break;
                }
            }
        }
    }
}
