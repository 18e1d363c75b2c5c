namespace GalreRo
{
    /// <summary>
    /// Pasarela de mensajes de estado
    /// </summary>
    public delegate void StatusCallback(string s);
}
