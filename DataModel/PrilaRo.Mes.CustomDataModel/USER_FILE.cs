/*
 * Maps USER_FILE rows as stream entities whose FILE_NO key EF inserts as set rather than letting
 * the database generate it; an upload's Slug fills FILE_NO, then FILE_ID.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PrilaRo.Mes.CustomDataModel
{
    /// <summary>
    /// A user's file.
    /// </summary>
    [Table("USER_FILE")]
    public class USER_FILE : IEntityHasStream
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public decimal FILE_NO { get; set; }

        public string FILE_ID { get; set; }

        public string PATH { get; set; }

        public IEnumerable<string> RequiredFields
        {
            get { return new[] { "FILE_NO", "FILE_ID" }; }
        }
    }
}
