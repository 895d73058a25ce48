using DaldeVia.Data.Models;

namespace DaldeVia.Data
{
    /// <summary>
    /// Définit la méthode à appeller quand un flux est crée.
    /// </summary>
    /// <param name="createdStream"></param>
    public delegate void FormatterCreateStreamHandler(IStreamHolder createdStream);
   

    /// <summary>
    /// Est appellée lorsque l'arbre d'entrée de données d'un objet StreamTree est parcouru par une méthode de serialization interne
    /// </summary>
    /// <param name="obj">Flux sur lequel les donnée sont parcourues</param>
    /// <param name="pos">Position courante par rapport au nombre total</param>
    /// <param name="total">Nombre total des éléments à traiter</param>
    public delegate void FormatterOnStreamTreeProcessedHandler(IStreamTree obj, int pos, int total);
}
