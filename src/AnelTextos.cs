/*
 * Builds the ring texts the player sees from the plug-in's config entries, which are read again on
 * every call. N and Porcento format the numbers. Dica gives each ability's effect. Descricao joins
 * the ability name, its duration, that hint, an extra for the class (DicaFraqueza for the Tank),
 * the cooldown and the controls into one line. ClassePeloNome works NomeDoAnel backwards over
 * AnelItens.NomesDasClasses, so the two agree as long as NomeDoAnel is the only place ring names
 * are built.
 */
namespace AnelMago
{
    /// <summary>
    /// Os textos que o jogador le: nome do anel, nome da habilidade, descricao do item e dicas dos
    /// efeitos. Os numeros vem da config, entao uma mudanca nela aparece aqui.
    /// </summary>
    public static class AnelTextos
    {
        static string N(float valor)
        {
            // Formats in the current culture with at most two decimals and drops trailing zeros:
            // 2f gives "2" and 1.256f gives "1.26". Under a Portuguese culture the separator is a
            // comma.
            return valor.ToString("0.##");
        }

        static string Porcento(float valor)
        {
            // Takes a fraction, not a percent: 0.25f gives "25%", 0.125f gives "12.5%" and 1f
            // gives "100%", with one decimal at most.
            return (valor * 100f).ToString("0.#") + "%";
        }

        public static string NomeDoAnel(string classe)
        {
            return "Anel do " + classe;
        }

        public static string NomeDaHabilidade(string classe)
        {
            // Matching is exact and case-sensitive, so "mago" falls to the default.
            switch (classe)
            {
                case "Mago": return "Éter infinito";
                case "Guerreiro": return "Berserk";
                case "Assassino": return "Invisibilidade";
                case "Arqueiro": return "Dash";
                case "Tank": return "Tank";
                // An unknown class names its ability after itself.
                default: return classe;
            }
        }

        /// <summary>
        /// O que a habilidade faz enquanto dura; serve de dica do efeito e abre a descricao do item.
        /// </summary>
        public static string Dica(string classe)
        {
            // An unknown class gets an empty hint.
            switch (classe)
            {
                case "Mago":
                    return "As magias não gastam éter, +" + N(AnelMagoPlugin.MagoBonusHabilidade.Value)
                        + " em Magia Elemental e Magia de Sangue e dano das magias x" + N(AnelMagoPlugin.MagoMultiplicadorDano.Value) + ".";
                case "Guerreiro":
                    // The Berserk bonuses go through Porcento, so the config holds fractions.
                    // BerserkDanoBase 0.1 and BerserkDanoMax 0.5 read "+10% (vida cheia) a +50%
                    // (vida quase zerada)".
                    return "Dano extra de +" + Porcento(AnelMagoPlugin.BerserkDanoBase.Value) + " (vida cheia) a +"
                        + Porcento(AnelMagoPlugin.BerserkDanoMax.Value) + " (vida quase zerada), dano recebido x"
                        + N(AnelMagoPlugin.BerserkDanoRecebido.Value) + ", ataques x" + N(AnelMagoPlugin.BerserkVelocidadeAtaque.Value)
                        + " e movimento x" + N(AnelMagoPlugin.BerserkVelocidade.Value) + ".";
                case "Assassino":
                    return "Invisível para as criaturas, movimento x" + N(AnelMagoPlugin.AssassinoVelocidade.Value)
                        + "; o primeiro golpe ganha o bônus de ataque furtivo e acaba com a invisibilidade.";
                case "Arqueiro":
                    return "Golpes com dano x" + N(AnelMagoPlugin.DashMultiplicador.Value) + " e arco puxado x"
                        + N(AnelMagoPlugin.ArcoVelocidade.Value) + " mais rápido.";
                case "Tank":
                    // TankReducaoBase, TankDefesaPorDez and TankDefesaMax are fractions shown as
                    // percents, while TankRaio is in meters and goes through N.
                    return "Provoca as criaturas num raio de " + N(AnelMagoPlugin.TankRaio.Value) + " m; dano recebido "
                        + Porcento(AnelMagoPlugin.TankReducaoBase.Value) + " menor, mais " + Porcento(AnelMagoPlugin.TankDefesaPorDez.Value)
                        + " a cada 10% da vida perdida (até +" + Porcento(AnelMagoPlugin.TankDefesaMax.Value) + "), movimento x"
                        + N(AnelMagoPlugin.TankVelocidade.Value) + ".";
                default:
                    return "";
            }
        }

        public static string Descricao(string classe)
        {
            // Every case that breaks out of the switch sets both duracao and recarga. Only the
            // default leaves before they are used.
            string duracao;
            string recarga;
            string extra = "";
            switch (classe)
            {
                case "Mago":
                    duracao = N(AnelMagoPlugin.Duracao.Value);
                    recarga = N(AnelMagoPlugin.Recarga.Value);
                    break;
                case "Guerreiro":
                    duracao = N(AnelMagoPlugin.BerserkDuracao.Value);
                    recarga = N(AnelMagoPlugin.BerserkRecarga.Value);
                    extra = " Custa " + Porcento(AnelMagoPlugin.BerserkCustoDeVida.Value) + " da vida atual.";
                    break;
                case "Assassino":
                    // Only this duration gets the "até" prefix, so it reads as an upper limit.
                    duracao = "até " + N(AnelMagoPlugin.AssassinoDuracao.Value);
                    recarga = N(AnelMagoPlugin.AssassinoRecarga.Value);
                    break;
                case "Arqueiro":
                    // The Arqueiro's stated duration is the DashBonusPrazo setting. The teleport
                    // distance and the damage immunity go into the extra text instead.
                    duracao = N(AnelMagoPlugin.DashBonusPrazo.Value);
                    recarga = N(AnelMagoPlugin.DashRecarga.Value);
                    extra = " Teleporta " + N(AnelMagoPlugin.DashDistancia.Value) + " m na direção da câmera, com "
                        + N(AnelMagoPlugin.DashImunidade.Value) + "s sem receber dano.";
                    break;
                case "Tank":
                    duracao = N(AnelMagoPlugin.TankDuracao.Value);
                    recarga = N(AnelMagoPlugin.TankRecarga.Value);
                    extra = " " + DicaFraqueza();
                    break;
                default:
                    // An unknown class gets only its ring name as its description.
                    return NomeDoAnel(classe);
            }
            // For example, Mago with Duracao 10 and Recarga 60 gives "Éter infinito (10s): ", then
            // the Mago hint, then " Recarga: 60s. Clique direito para equipar; ", the key
            // setting's text and " para usar.".
            return NomeDaHabilidade(classe) + " (" + duracao + "s): " + Dica(classe) + extra + " Recarga: " + recarga
                + "s. Clique direito para equipar; " + AnelMagoPlugin.Tecla.Value + " para usar.";
        }

        public static string DicaFraqueza()
        {
            return "Fraqueza: recebe x" + N(AnelMagoPlugin.TankFraqueza.Value) + " de dano dos jogadores por "
                + N(AnelMagoPlugin.TankFraquezaDuracao.Value) + "s.";
        }

        /// <summary>
        /// A classe cujo anel tem esse nome, ou null: nenhum outro item conta como anel.
        /// </summary>
        public static string ClassePeloNome(string nome)
        {
            // Scans linearly, comparing the name with NomeDoAnel of each class. A null or
            // unmatched name gives null, and if two classes built the same name the first one
            // would win.
            foreach (var classe in AnelItens.NomesDasClasses)
            {
                if (NomeDoAnel(classe) == nome)
                {
                    return classe;
                }
            }
            return null;
        }
    }
}
