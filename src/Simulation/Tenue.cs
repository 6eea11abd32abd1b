/*
 * Packs the driver's outfit and the horse's gear into one integer as a mixed-radix number and
 * unpacks it again. Emballer clamps each field into its range before using it as a digit, and
 * Deballer reads the digits back in reverse order.
 */
namespace LanmeRex.Simulation
{
    /// <summary>
    /// La tenue du driver et l'équipement du cheval, tenus dans un seul entier
    /// (carrière, réseau). Couleurs : 0 = par défaut, 1..21 = CouleursDriver.
    /// Emballer(Deballer(0)) vaut 0 : la tenue par défaut.
    /// </summary>
    public struct Tenue
    {
        public int Casaque2, Toque2;
        public int MotifCasaque, MotifToque;
        public int Bonnet, Guetres, Sulky;
        public bool Oeilleres;

        /// <summary>
        /// Capacity is 22^5 × 19 × 10 × 2 = 1,958,380,160 values, below int.MaxValue, so the final
        /// cast back to int cannot overflow.
        /// </summary>
        const int Couleurs = 22, MotifsCasaque = 19, MotifsToque = 10;

        public int Emballer()
        {
            long v = Oeilleres ? 1 : 0;
            v = v * MotifsToque + Borne(MotifToque, MotifsToque);
            v = v * MotifsCasaque + Borne(MotifCasaque, MotifsCasaque);
            foreach (int c in new[] { Sulky, Guetres, Bonnet, Toque2, Casaque2 })
                v = v * Couleurs + Borne(c, Couleurs);
            return (int)v;
        }

        public static Tenue Deballer(int valeur)
        {
            long v = (uint)valeur;
            var t = new Tenue();
            t.Casaque2 = (int)(v % Couleurs); v /= Couleurs;
            t.Toque2 = (int)(v % Couleurs); v /= Couleurs;
            t.Bonnet = (int)(v % Couleurs); v /= Couleurs;
            t.Guetres = (int)(v % Couleurs); v /= Couleurs;
            t.Sulky = (int)(v % Couleurs); v /= Couleurs;
            t.MotifCasaque = (int)(v % MotifsCasaque); v /= MotifsCasaque;
            t.MotifToque = (int)(v % MotifsToque); v /= MotifsToque;
            t.Oeilleres = v % 2 == 1;
            return t;
        }

        /// <summary>
        /// Clamps into 0..nombre-1: Borne(25, 22) gives 21 and Borne(-3, 22) gives 0.
        /// </summary>
        static int Borne(int valeur, int nombre) => valeur < 0 ? 0 : valeur >= nombre ? nombre - 1 : valeur;
    }
}
