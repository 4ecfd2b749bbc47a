/*
 * Enumerates storage places: none, local, cloud, or a mixture of these.
 */
namespace AnimalModule
{
    public enum StorageMedium
    {
        None,
        Local,
        Cloud,
        Mixed
    }

}
