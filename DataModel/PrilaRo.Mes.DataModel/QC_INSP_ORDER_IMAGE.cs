/*
 * Maps QC_INSP_ORDER_IMAGE rows as stream entities linked to an order by ORDER_NO. EF inserts
 * FILE_NO as set rather than database-generated, and an upload's Slug fills FILE_NO, FILE_ID and
 * ORDER_NO in that order.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PrilaRo.Mes.DataModel
{
    /// <summary>
    /// An image of a quality inspection order (检验作业单据图片).
    /// </summary>
    [Table("QC_INSP_ORDER_IMAGE")]
    public class QC_INSP_ORDER_IMAGE : IEntityHasStream
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public decimal FILE_NO { get; set; }

        public string FILE_ID { get; set; }

        public string PATH { get; set; }

        public decimal ORDER_NO { get; set; }

        public IEnumerable<string> RequiredFields
        {
            get { return new[] { "FILE_NO", "FILE_ID", "ORDER_NO" }; }
        }
    }
}
