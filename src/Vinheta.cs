using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AnelMago;

// Vinheta nas bordas da tela: preta enquanto o Assassino está invisível, vermelha durante o
// Berserk. Uma imagem só, na tela inteira, criada na primeira vez que for preciso.
[HarmonyPatch(typeof(Player), "Update")]
public static class Player_Vinheta_Patch
{
    private const int Tamanho = 128;
    private static Image imagem;

    // Runs after the other Update patches, so it sees an effect that ended in this same frame.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        Color cor = Color.black;
        float forca = 0f;
        if (Assassino.Ligado) forca = AnelMagoPlugin.AssassinoEscuridao.Value;
        else if (Berserk.Ligado)
        {
            cor = Color.red;
            forca = AnelMagoPlugin.BerserkVermelho.Value;
        }
        if (forca <= 0f)
        {
            if (imagem != null) imagem.gameObject.SetActive(false);
            return;
        }
        if (imagem == null) Criar();
        // The strength is the tint's alpha, over a texture that is clear in the middle.
        cor.a = Mathf.Clamp01(forca);
        imagem.color = cor;
        imagem.gameObject.SetActive(true);
    }

    private static void Criar()
    {
        var pixels = new Color[Tamanho * Tamanho];
        for (int y = 0; y < Tamanho; y++)
        {
            for (int x = 0; x < Tamanho; x++)
            {
                // Distance from the middle, 1 at the middle of each edge; clear up to 0.45 and
                // opaque from the edges out.
                float dx = (x + 0.5f) / Tamanho * 2f - 1f, dy = (y + 0.5f) / Tamanho * 2f - 1f;
                float borda = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - 0.45f) / 0.55f);
                pixels[y * Tamanho + x] = new Color(1f, 1f, 1f, borda * borda);
            }
        }
        var textura = new Texture2D(Tamanho, Tamanho, TextureFormat.RGBA32, false);
        textura.wrapMode = TextureWrapMode.Clamp;
        textura.SetPixels(pixels);
        textura.Apply();

        var tela = new GameObject("AnelMago_Tela");
        var canvas = tela.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var vinheta = new GameObject("AnelMago_Vinheta");
        vinheta.transform.SetParent(tela.transform);
        imagem = vinheta.AddComponent<Image>();
        imagem.sprite = Sprite.Create(textura, new Rect(0, 0, Tamanho, Tamanho), new Vector2(0.5f, 0.5f), 100f);
        imagem.raycastTarget = false;
        imagem.rectTransform.anchorMin = Vector2.zero;
        imagem.rectTransform.anchorMax = Vector2.one;
        imagem.rectTransform.sizeDelta = Vector2.zero;
    }
}
