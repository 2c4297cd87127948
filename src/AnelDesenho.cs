/*
 * Draws a ring in two ways from a stone colour: as a 128x128 icon sprite built in code, and as a
 * replacement mesh for an item's ground model. For the icon, CriarIcone turns the colour array
 * from Pixels into a sprite. Pixels supersamples each pixel through Amostra, which places a tilted
 * point in a ring region, shades the metal, runes and band, and then lets the faceted stone found
 * by Face paint over it. For the model, TrocarModelo keeps the prefab's largest rendered mesh,
 * hides the others, and swaps in the torus-and-bridge mesh from CriarAnel with an iron and a
 * crystal material. The only shared state is the constant shape tables, and nothing is cached
 * between calls.
 */
using System;
using UnityEngine;

namespace AnelMago
{
    // O anel dropado no mundo e os icones dos efeitos nascem daqui.
    public static class AnelDesenho
    {
        // === icones dos efeitos ===

        // O desenho preenche todo o quadro 128x128.
        private const int N = 128;
        /// <summary>
        /// RX/RY are the outer ellipse radii and RXI/RYI the inner ones. H is the height of the
        /// front band: CYT - CYB = 11 - (-11) = 22 = H, so the bottom ellipse sits exactly one band
        /// height below the top one.
        /// </summary>
        private const float RX = 47f, RY = 27f, RXI = 39f, RYI = 20f, H = 22f;
        private const float CYT = 11f, CYB = -11f;
        /// <summary>
        /// Pixel offsets are divided by this, so the 128-pixel frame covers about 113 shape units.
        /// It is reused at the contorno test to enlarge the stone by the same factor.
        /// </summary>
        private const float ESCALA = 1.13f;
        /// <summary>
        /// Stone coordinates are divided by this before Face, so the PedraX/PedraY outline appears
        /// 1.18 times larger in ring units.
        /// </summary>
        private const float PEDRA = 1.18f;
        private const float PCX = 0f, PCY = -27f; // centro da pedra no quad
        /// <summary>
        /// Point the stone facets fan out from.
        /// </summary>
        private const float PFX = -1f, PFY = 1f;
        /// <summary>
        /// The binding band sits where |angulo| is within CordaLargura of CordaOnde, that is
        /// between 0.83 and 1.21 rad on each side. The normalised corda runs from -1 to 1 across
        /// it.
        /// </summary>
        private const float CordaOnde = 1.02f;
        private const float CordaLargura = 0.19f; // metade da largura da corda

        /// <summary>
        /// Returns null after logging if anything throws, so callers must accept a missing icon.
        /// The sprite uses 100 pixels per unit, which makes it 1.28 units wide.
        /// </summary>
        public static Sprite CriarIcone(Color pedra)
        {
            try
            {
                Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // SetPixels fills rows from the bottom up, which matches the iy * N + ix layout
                // built by Pixels. Apply then uploads the data; without it the texture keeps its
                // initial contents.
                tex.SetPixels(Pixels(pedra));
                tex.Apply();
                return Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex)
            {
                AnelMagoPlugin.Log.LogWarning("Nao consegui desenhar o icone do anel: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each output pixel is the alpha-weighted mean of 9 subsamples, so transparent samples do
        /// not darken edges, and its alpha is the covered fraction. Example: 3 opaque samples out
        /// of 9 give alpha 1/3 and the plain average colour of those 3.
        /// </summary>
        public static Color[] Pixels(Color pedra)
        {
            // Only hue and saturation are kept; the stone's brightness is replaced by facet
            // lighting at the HSVToRGB step.
            Color.RGBToHSV(pedra, out float matiz, out float sat, out float _);
            // inclinacao do anel no icone (14 graus)
            const float TILT = 0.24434611f;
            // The tilt constant is 14 degrees in radians. Its sine and cosine are computed once
            // and reused for all 147456 subsamples.
            float cosT = Mathf.Cos(TILT), sinT = Mathf.Sin(TILT);
            Color[] pixels = new Color[N * N];
            for (int iy = 0; iy < N; iy++)
            {
                for (int ix = 0; ix < N; ix++)
                {
                    float soma = 0f, somaR = 0f, somaG = 0f, somaB = 0f;
                    // 3x3 amostras por pixel (antialias)
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // Subsamples sit at 1/6, 1/2 and 5/6 of each pixel. The origin is at
                            // pixel (64, 67), so the drawing sits 3 pixels lower than the frame
                            // centre.
                            float bx = (ix + (sx + 0.5f) / 3f - 64f) / ESCALA;
                            float by = (iy + (sy + 0.5f) / 3f - 67f) / ESCALA;
                            // Rotates the sample point by the tilt before testing the shape, so
                            // the whole ring, stone included, appears turned by 14 degrees.
                            Color s = Amostra(bx * cosT + by * sinT, -bx * sinT + by * cosT, pedra, matiz, sat);
                            somaR += s.r * s.a; somaG += s.g * s.a; somaB += s.b * s.a; soma += s.a;
                        }
                    // A pixel that no subsample touches becomes fully transparent rather than
                    // dividing by zero.
                    pixels[iy * N + ix] = soma > 0f ? new Color(somaR / soma, somaG / soma, somaB / soma, soma / 9f) : Color.clear;
                }
            }
            return pixels;
        }

        /// <summary>
        /// Classifies the point against a top ellipse pair centred at CYT and a bottom pair at CYB,
        /// shades the region found, and then lets any stone facet override the result. The rim
        /// (lado 2) has no runes, and the inner wall (lado 3) gets no band and no stone glow.
        /// </summary>
        private static Color Amostra(float x, float y, Color pedra, float matiz, float sat)
        {
            float ny = y - CYT;
            float nyi = y - CYB;
            float fora = Quad(x / RX) + Quad(ny / RY);
            float dentro = Quad(x / RXI) + Quad(ny / RYI);
            float foraDeBaixo = Quad(x / RX) + Quad(nyi / RY);
            float dentroDeBaixo = Quad(x / RXI) + Quad(nyi / RYI);
            int lado = 0; // 0 nada, 1 arco externo, 2 lado externo, 3 parede interna
            // Worked cases at x = 0: y = 0 is inside both inner ellipses, so lado stays 0 (the
            // hole); y = 11 is inside the top inner but outside the bottom inner ellipse, giving
            // 3; y = -11 gives 2; y = -30 is only inside the bottom outer ellipse, giving 1.
            if (fora < 1)
            {
                if (dentro >= 1) lado = 2;
                else if (dentroDeBaixo >= 1) lado = 3;
            }
            else if (foraDeBaixo < 1 || (Mathf.Abs(x) < RX && y > CYB && y < CYT)) lado = 1;
            // Stone space is centred at (PCX, PCY) below the ring centre and shrunk by PEDRA,
            // matching the units of PedraX/PedraY.
            float qx = (x - PCX) / PEDRA, qy = (y - PCY) / PEDRA;
            int cara = Face(qx, qy);
            // Pulling the point toward the fan point by ESCALA tests it against a stone enlarged
            // 1.13 times, so contorno marks a thin band just outside the real stone.
            bool contorno = cara < 0 && Face((qx - PFX) / ESCALA + PFX, (qy - PFY) / ESCALA + PFY) >= 0;
            if (contorno && lado == 0) contorno = false; // o contorno nunca aparece fora do anel
            // The stone is drawn even where it overhangs the ring; only points outside both are
            // transparent.
            if (lado == 0 && cara < 0) return Color.clear;
            Color preenchimento = Color.clear;
            Color destaque = Mistura(pedra, Color.white, 0.35f);
            if (lado != 0)
            {
                // rx/ry feed the noise cells; offsets of 200 and 500 in the rim and inner-wall
                // branches keep the regions from sampling the same cells.
                float brilho; float rx, ry;
                // 999 means no rune is nearby. It stays 999 on the rim, which has no runes, so
                // neither the edge nor the halo blend applies there.
                float menorDistancia = 999f;
                bool naCorda = false;
                float posicaoNaCorda = 0f, alturaY = 0f;
                if (lado == 1)
                {
                    // The front band is treated as a cylinder wall: seno is the horizontal
                    // position on the outer ellipse and angulo its angle.
                    float seno = Mathf.Clamp(x / RX, -1f, 1f);
                    float cosseno = Mathf.Sqrt(1f - seno * seno);
                    float angulo = Mathf.Asin(seno);
                    // altura is 0 on the band's lower outline and 1 at the top ellipse's front
                    // edge. Example at x = 0: the lower edge is 11 - 27 - 22 = -38, so y = -27
                    // gives 0.5.
                    float altura = (y - (CYT - RY * cosseno - H)) / H;
                    // Lighting favours negative x, with a floor of 0.30. At x = 0 it is 0.30 +
                    // 0.70 * 0.8 = 0.86, then scaled by height, and the top lip above 0.9 gets
                    // +0.10.
                    brilho = 0.30f + 0.70f * Mathf.Max(0, -0.45f * seno + 0.8f * cosseno);
                    brilho *= 0.85f + 0.15f * altura;
                    if (altura > 0.9f) brilho += 0.10f;
                    rx = angulo * RX; ry = altura * H;
                    for (int j = 0; j < FrenteOnde.Length; j++)
                    {
                        // Each rune spans 0.24 rad centred on FrenteOnde[j] and altura 0.2 to 0.8.
                        // 11.28 = 0.24 * RX, shrunk by the cosine of the centre angle for
                        // foreshortening, and 13.2 = 0.6 * H, so distances come out in ring units.
                        float dist = DistanciaDaRuna(FrenteRuna[j], (angulo - FrenteOnde[j]) / 0.24f + 0.5f, (altura - 0.2f) / 0.6f, 11.28f * Mathf.Cos(FrenteOnde[j]), 13.2f);
                        if (dist < menorDistancia) menorDistancia = dist;
                    }
                    // Using the absolute angle puts one band on each side of the front.
                    float corda = (Mathf.Abs(angulo) - CordaOnde) / CordaLargura;
                    if (Mathf.Abs(corda) < 1f) { naCorda = true; posicaoNaCorda = corda; alturaY = altura * H; }
                }
                else if (lado == 2)
                {
                    // The angle is measured in the normalised top ellipse, with 0 facing down the
                    // picture, so the same CordaOnde range marks the band on the rim.
                    float angulo = Mathf.Atan2(x / RX, -(y - CYT) / RY);
                    brilho = 0.78f - 0.14f * (x / RX) + (y < CYT ? 0.08f : -0.06f);
                    rx = x; ry = y + 200f;
                    float corda = (Mathf.Abs(angulo) - CordaOnde) / CordaLargura;
                    // On the rim the stripe phase follows the elliptic radius sqrt(fora) instead
                    // of band height.
                    if (Mathf.Abs(corda) < 1f) { naCorda = true; posicaoNaCorda = corda; alturaY = Mathf.Sqrt(fora) * 40f; }
                }
                else
                {
                    float seno = Mathf.Clamp(x / RXI, -1f, 1f);
                    float cosseno = Mathf.Sqrt(1f - seno * seno);
                    float angulo = Mathf.Asin(seno);
                    // profundidade is 0 at the far inner edge of the top ellipse and grows
                    // downward in units of H.
                    float profundidade = (CYT + RYI * cosseno - y) / H;
                    // The inner wall is lit from the opposite side to the front (+0.45 seno) and
                    // darkens with depth, keeping 65% of its brightness at depth 1.
                    brilho = (0.16f + 0.42f * Mathf.Max(0, 0.45f * seno + 0.8f * cosseno)) * (1f - 0.35f * profundidade);
                    if (profundidade < 0.08f) brilho += 0.05f;
                    rx = angulo * RXI + 500f; ry = profundidade * H;
                    for (int j = 0; j < DentroOnde.Length; j++)
                    {
                        // Runes here span 0.30 rad and profundidade 0.16 to 0.72, flipped to stand
                        // upright; 11.7 = 0.30 * RXI and 12.32 = 0.56 * H.
                        float dist = DistanciaDaRuna(DentroRuna[j], (angulo - DentroOnde[j]) / 0.30f + 0.5f, 1f - (profundidade - 0.16f) / 0.56f, 11.7f * Mathf.Cos(DentroOnde[j]), 12.32f);
                        if (dist < menorDistancia) menorDistancia = dist;
                    }
                }
                // Multiplies brightness by a value from 0.89 to 1.11, fixed per 3x3-unit cell, to
                // give the metal a grainy look.
                brilho *= 0.89f + 0.22f * Acaso(Mathf.Floor(rx / 3f), Mathf.Floor(ry / 3f));
                if (naCorda)
                {
                    // posicao runs 0 to 2; its floor splits the band into two halves and
                    // naMetade is the position inside one.
                    float posicao = posicaoNaCorda + 1f;
                    // chanfro peaks at 1 in the middle of each half and drops to 0.6 at its edges.
                    // listras uses +naMetade in the first half and -naMetade in the second, so the
                    // stripes slant in opposite directions.
                    float metade = Mathf.Floor(posicao);
                    float naMetade = posicao - metade;
                    float chanfro = 0.6f + 0.4f * Mathf.Sin(naMetade * Mathf.PI);
                    float listras = 0.74f + 0.26f * Mathf.Sin(alturaY * 0.85f + (metade == 0 ? naMetade : -naMetade) * 3.2f);
                    // Brightness is boosted by 1.5 and clamped to the range 0.38 to 1.05, so the
                    // brown band never goes fully dark.
                    float brilhoDaCorda = Mathf.Clamp(brilho * 1.5f, 0.38f, 1.05f) * chanfro * listras;
                    preenchimento = new Color(0.62f * brilhoDaCorda, 0.44f * brilhoDaCorda, 0.25f * brilhoDaCorda, 1f);
                }
                else
                {
                    preenchimento = new Color(0.36f * brilho, 0.40f * brilho, 0.47f * brilho, 1f);
                    // aresta gives a full highlight within 0.05 units of a stroke, fading to none
                    // at 1.05; halo tints up to 22% within 3.5 units. Example: distance 0.5 gives
                    // aresta 0.55 and halo about 0.19.
                    float aresta = Mathf.Clamp01(1.05f - menorDistancia);
                    float halo = Mathf.Clamp01(1f - menorDistancia / 3.5f) * 0.22f;
                    preenchimento = Mistura(preenchimento, pedra, halo);
                    preenchimento = Mistura(preenchimento, destaque, aresta * 0.92f);
                    if (lado != 3)
                    {
                        // raioRelevo is an elliptical distance from the stone centre in stone
                        // units. The tint is 45% up to 1 and falls to 0 at 1.45; 1.225 gives
                        // 0.225.
                        float raioRelevo = Mathf.Sqrt(Quad(qx / 12f) + Quad(qy / 16.5f));
                        preenchimento = Mistura(preenchimento, pedra, Mathf.Clamp01((1.45f - raioRelevo) / 0.45f) * 0.45f);
                    }
                    // The outline replaces everything beneath it with a dark shade of the stone
                    // colour.
                    if (contorno) preenchimento = new Color(pedra.r * 0.22f, pedra.g * 0.22f, pedra.b * 0.25f, 1f);
                }
            }
            // Stone facets override all ring shading, including runes and band.
            if (cara >= 0)
            {
                float luz = PedraLuz[cara];
                // Dividing by 0.45 tests against the stone shrunk to 45% around the fan point, so
                // the core of each facet gets +0.18 light.
                if (Face((qx - PFX) / 0.45f + PFX, (qy - PFY) / 0.45f + PFY) >= 0) luz = Mathf.Min(1f, luz + 0.18f);
                for (int j = 0; j < PedraX.Length; j++)
                    if (DistanciaDoTraco(qx, qy, PFX, PFY, PedraX[j], PedraY[j]) < 0.6f) { luz = Mathf.Min(1f, luz + 0.10f); break; }
                // Darker facets are more saturated and have lower value. Example: luz 0.5 gives
                // saturation times 1.095 and value 0.69; luz 1 gives times 0.63 and value 1.
                Color c = Color.HSVToRGB(matiz, Mathf.Clamp01(sat * (1.25f - 0.62f * luz * luz)), Mathf.Lerp(0.38f, 1f, luz));
                preenchimento = new Color(c.r, c.g, c.b, 1f);
            }
            return preenchimento;
        }

        private static float Quad(float v) { return v * v; }
        /// <summary>
        /// Linear blend with t clamped to 0 to 1; the result keeps a's alpha.
        /// </summary>
        private static Color Mistura(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a); }
        /// <summary>
        /// Fractional part of a large scaled sine, giving a repeatable value in 0 to 1 for each
        /// integer cell.
        /// </summary>
        private static float Acaso(float x, float y) { float s = Mathf.Sin(x * 12.9898f + y * 78.233f) * 43758.5453f; return s - Mathf.Floor(s); }

        /// <summary>
        /// Rune strokes are stored as groups of four floats (ax, ay, bx, by) in a unit box. Both
        /// point and strokes are scaled by width and height so the result is in ring units. Points
        /// more than 0.6 box units outside return 999.
        /// </summary>
        private static float DistanciaDaRuna(int qual, float a, float b, float largura, float altura)
        {
            if (a < -0.6f || a > 1.6f || b < -0.6f || b > 1.6f) return 999f;
            float[] traco = Runas[qual];
            float menor = 999f;
            // A trailing group of fewer than four floats is ignored.
            for (int j = 0; j + 3 < traco.Length; j += 4)
            {
                float d = DistanciaDoTraco(a * largura, b * altura, traco[j] * largura, traco[j + 1] * altura, traco[j + 2] * largura, traco[j + 3] * altura);
                if (d < menor) menor = d;
            }
            return menor;
        }

        /// <summary>
        /// Projects the point on segment a-b with t clamped to 0 to 1; a zero-length segment
        /// measures the distance to a.
        /// </summary>
        private static float DistanciaDoTraco(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float t = dx * dx + dy * dy > 0 ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy)) : 0f;
            float fx = px - (ax + dx * t), fy = py - (ay + dy * t);
            return Mathf.Sqrt(fx * fx + fy * fy);
        }

        /// <summary>
        /// Splits the stone into a fan of triangles from (PFX, PFY) to consecutive vertices and
        /// returns the first that holds the point, or -1.
        /// </summary>
        private static int Face(float qx, float qy)
        {
            // Quick reject against a box slightly larger than the PedraX/PedraY range of -9 to 9
            // and -14 to 13.
            if (qx < -10f || qx > 10f || qy < -15f || qy > 14f) return -1;
            int n = PedraX.Length;
            for (int i = 0; i < n; i++)
            {
                // The vertex lists go counter-clockwise, so a point is inside a triangle when it
                // is left of, or on, all three edges. A point on a shared edge goes to the lower
                // index.
                int j = (i + 1) % n;
                float e0 = Lado(qx, qy, PFX, PFY, PedraX[i], PedraY[i]);
                float e1 = Lado(qx, qy, PedraX[i], PedraY[i], PedraX[j], PedraY[j]);
                float e2 = Lado(qx, qy, PedraX[j], PedraY[j], PFX, PFY);
                if (e0 >= 0 && e1 >= 0 && e2 >= 0) return i;
            }
            return -1;
        }

        private static float Lado(float px, float py, float ax, float ay, float bx, float by)
        {
            // 2D cross product: positive when p is left of the direction a to b, zero on the line.
            return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
        }

        // === runas e faces da pedra ===
        private static readonly float[][] Runas =
        {
            new float[]{0.5f,0f, 0.5f,1f, 0.5f,1f, 0.15f,0.62f, 0.5f,1f, 0.85f,0.62f},
            new float[]{0.8f,1f, 0.2f,0.5f, 0.2f,0.5f, 0.8f,0f},
            new float[]{0.1f,0f, 0.9f,1f, 0.1f,1f, 0.9f,0f},
            new float[]{0.25f,0f, 0.25f,1f, 0.25f,0.45f, 0.85f,0.75f, 0.25f,0.72f, 0.8f,1f},
            new float[]{0.2f,0f, 0.2f,1f, 0.2f,1f, 0.8f,0.7f, 0.8f,0.7f, 0.8f,0f},
            new float[]{0.3f,0f, 0.3f,1f, 0.3f,0.78f, 0.8f,0.5f, 0.8f,0.5f, 0.3f,0.22f},
            new float[]{0.8f,1f, 0.25f,0.66f, 0.25f,0.66f, 0.75f,0.34f, 0.75f,0.34f, 0.2f,0f},
            new float[]{0.3f,0f, 0.3f,1f, 0.3f,1f, 0.8f,0.6f}
        };
        /// <summary>
        /// FrenteOnde/FrenteRuna and DentroOnde/DentroRuna are read in pairs by index, so each pair
        /// must keep equal lengths. Angles are in radians, and runes are indices into Runas.
        /// </summary>
        private static readonly float[] FrenteOnde = { -0.68f, -0.37f, 0.37f, 0.68f };
        private static readonly int[] FrenteRuna = { 3, 5, 0, 6 };
        private static readonly float[] DentroOnde = { -1.02f, -0.52f, 0f, 0.52f, 1.02f };
        private static readonly int[] DentroRuna = { 4, 1, 2, 7, 0 };
        /// <summary>
        /// Vertex j pairs PedraX[j] with PedraY[j]. PedraLuz[i] lights the triangle from the fan
        /// point to vertices i and i+1, so all three arrays must have the same length.
        /// </summary>
        private static readonly float[] PedraX = { -8f, -3f, 5f, 9f, 8f, 2f, -5f, -9f };
        private static readonly float[] PedraY = { -9f, -14f, -13f, -5f, 7f, 13f, 12f, 3f };
        private static readonly float[] PedraLuz = { 0.5f, 0.42f, 0.55f, 0.68f, 0.86f, 1f, 0.95f, 0.75f };

        /// <summary>
        /// Edits the given prefab's own MeshFilter and renderers rather than a copy. Any exception
        /// is logged and leaves whatever was already changed.
        /// </summary>
        public static void TrocarModelo(GameObject prefab, Color cor)
        {
            try
            {
                if (prefab == null) return;
                // o objeto no chao pode vir com mais de uma malha: a joia é a maior
                MeshFilter joia = null;
                float maiorRaio = 0f;
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                    // Meshes are compared by the length of their half-diagonal. The first one seen
                    // wins ties, and meshes without a renderer are skipped.
                    float raioDaMalha = mf.sharedMesh.bounds.extents.magnitude;
                    if (joia == null || raioDaMalha > maiorRaio) { joia = mf; maiorRaio = raioDaMalha; }
                }
                if (joia == null)
                {
                    AnelMagoPlugin.Log.LogWarning("Modelo do anel: malha da joia nao encontrada (o item no chao continua com cara de joia)");
                    return;
                }
                Vector3 tamanho = joia.sharedMesh.bounds.extents;
                // Example: extents (0.2, 0.1, 0.3) give raio 0.3 * 0.85 = 0.255.
                float raio = Mathf.Max(tamanho.x, Mathf.Max(tamanho.y, tamanho.z)) * 0.85f;
                if (raio <= 0f) return;
                // as outras malhas deixam de ser desenhadas
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Only the chosen mesh keeps drawing; filters without a renderer are left
                    // alone.
                    if (mf == joia) continue;
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mr != null) mr.enabled = false;
                }
                joia.sharedMesh = CriarAnel(raio);
                MeshRenderer renderer = joia.GetComponent<MeshRenderer>();
                Material original = renderer.sharedMaterial;
                // Material order matches the submesh order from CriarAnel: 0 is the ring in iron,
                // 1 is the bridge in crystal. Both glow with the ring colour.
                Material ferro = NovoMaterial(original, "AnelMago_ferro", new Color(0.30f, 0.33f, 0.39f), cor * 0.12f, 0.7f, 0.45f);
                Material cristal = NovoMaterial(original, "AnelMago_cristal", cor, cor * 0.8f, 0.1f, 0.9f);
                renderer.sharedMaterials = new Material[] { ferro, cristal };
            }
            catch (Exception ex)
            {
                AnelMagoPlugin.Log.LogWarning("Modelo do anel: nao consegui trocar a malha: " + ex.Message);
            }
        }

        private static Material NovoMaterial(Material original, string nome, Color cor, Color luzPropria, float metal, float liso)
        {
            // A copy of the original keeps its shader, with Standard as a fallback. Textures are
            // cleared so only the plain colour shows, and properties the shader lacks are skipped.
            Material m = original != null ? new Material(original) : new Material(Shader.Find("Standard"));
            m.name = nome;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", cor);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", luzPropria);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", liso);
            return m;
        }

        // anel (toro) de 29x11 vertices, achatado, com uma ponte em losango no +x
        // que leva o segundo material (cristal)
        private static Mesh CriarAnel(float raio)
        {
            // The cross-section is an ellipse 0.13 * raio wide radially and 0.36 * raio tall, with
            // the ring lying in the XZ plane.
            float meiaLargura = raio * 0.13f;
            float meiaAltura = raio * 0.36f;
            const int ANEL = 29;
            const int CIRCULO = 11;
            int vertsAnel = ANEL * CIRCULO;
            // 29 * 11 = 319 ring vertices, plus 24 for the bridge: 8 triangles with 3 unshared
            // vertices each.
            Vector3[] vertices = new Vector3[vertsAnel + 24];
            Vector3[] normais = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            // 28 * 10 quads * 6 indices = 1680.
            int[] tris = new int[(ANEL - 1) * (CIRCULO - 1) * 6];
            int[] trisPonte = new int[24];
            // The first and last rows coincide at angles 0 and 2π, as do the section columns, so
            // the UVs run fully from 0 to 1 without wrapping indices.
            for (int i = 0; i < ANEL; i++)
            {
                float ang = i / (float)(ANEL - 1) * Mathf.PI * 2f;
                float cosAng = Mathf.Cos(ang), sinAng = Mathf.Sin(ang);
                for (int j = 0; j < CIRCULO; j++)
                {
                    float angSecao = j / (float)(CIRCULO - 1) * Mathf.PI * 2f;
                    float cosSecao = Mathf.Cos(angSecao), sinSecao = Mathf.Sin(angSecao);
                    int idx = i * CIRCULO + j;
                    float distancia = raio + meiaLargura * cosSecao;
                    vertices[idx] = new Vector3(distancia * cosAng, meiaAltura * sinSecao, distancia * sinAng);
                    // Ellipse normal: the gradient (cosSecao / meiaLargura, sinSecao / meiaAltura) scaled
                    // by meiaLargura * meiaAltura.
                    normais[idx] = new Vector3(cosSecao * cosAng * meiaAltura, sinSecao * meiaLargura, cosSecao * sinAng * meiaAltura).normalized;
                    uvs[idx] = new Vector2(i / (float)(ANEL - 1), j / (float)(CIRCULO - 1));
                }
            }
            int t = 0;
            for (int i = 0; i < ANEL - 1; i++)
            {
                for (int j = 0; j < CIRCULO - 1; j++)
                {
                    int a = i * CIRCULO + j;
                    int b = a + 1;
                    int c = a + CIRCULO;
                    int d = c + 1;
                    // Two triangles per quad share the b-c diagonal. Both must keep the same
                    // winding so the ring faces one way.
                    tris[t++] = a; tris[t++] = b; tris[t++] = c;
                    tris[t++] = b; tris[t++] = d; tris[t++] = c;
                }
            }
            // The diamond bridge sits on the outer surface at +x: tips at ±alturaPonte on Y and a
            // waist of four points at ±larguraPonte on X and ±espessura on Z, giving 4 upper and 4
            // lower faces.
            Vector3 centroPonte = new Vector3(raio + meiaLargura, 0f, 0f);
            float larguraPonte = raio * 0.34f;
            float alturaPonte = raio * 0.48f;
            float espessura = raio * 0.26f;
            Vector3 topo = centroPonte + new Vector3(0f, alturaPonte, 0f);
            Vector3 fundo = centroPonte - new Vector3(0f, alturaPonte, 0f);
            Vector3[] cinturaPonte =
            {
                centroPonte + new Vector3(larguraPonte, 0f, 0f),
                centroPonte + new Vector3(0f, 0f, espessura),
                centroPonte - new Vector3(larguraPonte, 0f, 0f),
                centroPonte - new Vector3(0f, 0f, espessura)
            };
            int inicioPonte = vertsAnel;
            int indicePonte = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector3 atual = cinturaPonte[i];
                Vector3 seguinte = cinturaPonte[(i + 1) % 4];
                // Each call writes three new vertices and returns the next free index, so
                // inicioPonte goes from 319 to 343, exactly filling the array.
                inicioPonte = Triangulo(vertices, normais, uvs, trisPonte, ref indicePonte, inicioPonte, topo, atual, seguinte, centroPonte);
                inicioPonte = Triangulo(vertices, normais, uvs, trisPonte, ref indicePonte, inicioPonte, fundo, seguinte, atual, centroPonte);
            }
            Mesh mesh = new Mesh();
            mesh.name = "AnelMago_anel";
            mesh.vertices = vertices;
            mesh.normals = normais;
            mesh.uv = uvs;
            mesh.subMeshCount = 2;
            mesh.SetTriangles(tris, 0);
            mesh.SetTriangles(trisPonte, 1);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static int Triangulo(Vector3[] vertices, Vector3[] normais, Vector2[] uvs, int[] tris, ref int t, int v, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 centro)
        {
            // Flips the winding and the normal whenever the face would point toward centro, so
            // each bridge face points outward. Each face uses one flat normal.
            Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            Vector3 media = (p0 + p1 + p2) / 3f;
            if (Vector3.Dot(normal, media - centro) < 0f)
            {
                Vector3 trocou = p1;
                p1 = p2;
                p2 = trocou;
                normal = -normal;
            }
            vertices[v] = p0; vertices[v + 1] = p1; vertices[v + 2] = p2;
            normais[v] = normal; normais[v + 1] = normal; normais[v + 2] = normal;
            uvs[v] = new Vector2(0.5f, 1f); uvs[v + 1] = new Vector2(0f, 0f); uvs[v + 2] = new Vector2(1f, 0f);
            tris[t++] = v; tris[t++] = v + 1; tris[t++] = v + 2;
            return v + 3;
        }
    }
}
