using Ancient.Economy;

namespace Ancient.Career
{
    /// <summary>
    /// The scholar's degrees: none, Recommended (juren), and Jinshi.
    /// </summary>
    public enum Degree { None, Recommended, Jinshi }
    /// <summary>
    /// None is the default value, so a new career holds no office until one is set.
    /// </summary>
    public enum Office { None, Registrar, Magistrate }

    /// <summary>
    /// How heavily the magistrate taxes the prefecture.
    /// </summary>
    public enum TaxLevel { Light, Normal, Heavy }
}
