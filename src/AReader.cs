namespace ReaderInterface
{
    /// <summary>
    /// Liest eine Datei Zeile für Zeile.
    /// </summary>
    public abstract class AReader
    {
        public abstract string ReadLine();

        public abstract void Close();
    }
}
