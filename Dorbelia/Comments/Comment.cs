/*
 * Plain data holders for complaint comments. Comment carries display fields plus a relative-time
 * string computed on each read. SPComment mirrors the raw fields of a stored comment item.
 */
using System;
using Dorbelia.Utils.Extensions;

namespace Dorbelia.Comments{
    public class Comment{
        public int Id { get; set; }
        public int ComplaintId { get; set; }
        public string Message { get; set; }
        public string UserRole { get; set; }
        public string SPointUserID { get; set; }
        public DateTime Time { get; set; }
        public string UserName { get; set; }
        public string ProfileUrl { get; set; }
        public DateTime CommentTime { get; set; }
        public DateTime SPCreatedTime{get; set;}
        /// <summary>
        /// Converts CommentTime to local time before formatting, so the relative text is measured
        /// against the device's clock rather than the stored offset.
        /// </summary>
        public string RelTime => CommentTime.ToLocalTime().ToRelativeDate();
        public override string ToString()
        {
            // String concatenation turns a null Message or UserRole into an empty string, so this
            // never throws on missing fields.
            return this.Message + "\n" + this.UserRole;
        }
    }


    public class SPComment {
        public int Id { get; set; }
        public string ServerRedirectedEmbedUrl { get; set; }
        public string ContentTypeId { get; set; }
        public int ComplaintItemIDId { get; set; }
        public string GF_Comments { get; set; }
        public string CommentsAddedBy { get; set; }
        public DateTime UpdatedTime { get; set; }
        public string UpdatedPersonID { get; set; }
        public int ID { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Created { get; set; }
    }


}
