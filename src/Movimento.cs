/*
 * Speeds the character up by multiplying four float movement fields on Character, found through
 * reflection. The original values are kept in a dictionary keyed by field, and Restaurar writes
 * them back. Aplicar first undoes any earlier call, so multipliers don't stack. For example, a run
 * speed of 7 at 1.5 becomes 10.5, and a second call still gives 10.5, not 15.75.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace AnelMago;

// Velocidade por multiplicador nos campos de movimento do personagem (base, andar, correr, agachar);
// os valores originais são guardados e restaurados ao fim.
public static class Movimento
{
    private static readonly string[] Campos = { "m_speed", "m_walkSpeed", "m_runSpeed", "m_crouchSpeed" };
    private static readonly Dictionary<FieldInfo, float> originais = new();

    public static void Aplicar(Player jogador, float multiplicador)
    {
        if (originais.Count > 0) Restaurar(jogador);
        foreach (var nome in Campos)
        {
            var f = AccessTools.Field(typeof(Character), nome);
            // A missing or non-float field is skipped with a warning on every call; only the
            // fields found are changed and saved.
            if (f == null || f.FieldType != typeof(float))
            {
                AnelMagoPlugin.Log.LogWarning("Movimento: campo " + nome + " nao encontrado");
                continue;
            }
            float atual = (float)f.GetValue(jogador);
            originais[f] = atual;
            f.SetValue(jogador, atual * multiplicador);
        }
    }

    public static void Restaurar(Player jogador)
    {
        foreach (var par in originais)
            par.Key.SetValue(jogador, par.Value);
        // Clearing makes a second Restaurar do nothing and tells Aplicar that nothing is changed.
        originais.Clear();
    }
}
