using System.Collections.Generic;

namespace PrilaRo.Mes.CustomDataModel
{
    /// <summary>
    /// An entity whose file the data service's stream provider keeps: PATH names the file under
    /// the entity type's folder; RequiredFields are the fields an upload's Slug sets, in order.
    /// </summary>
    public interface IEntityHasStream
    {
        decimal FILE_NO { get; set; }

        string FILE_ID { get; set; }

        string PATH { get; set; }

        IEnumerable<string> RequiredFields { get; }
    }
}
