/*
 * Holds one complaint document record with nullable ids, and builds its image address by joining
 * the complaint-documents root from EndPoints with the stored file name.
 */
using Dorbelia.Api;

namespace DorbeLia.API {
    public class ComplaintDocument {
        public int? Id { get; set; }
        public int? ComplaintItemIDId { get; set; }
        public int? CustomerIdId { get; set; }
        public string GF_Comments { get; set; }
        public int? ServiceEngineerIdId { get; set; }
        public string LinkFilename { get; set; }
        public int? UpdatedPersonID { get; set; }

        public string ImageUrl => EndPoints.ComplaintDocumentsRoot + LinkFilename;
    }
}
