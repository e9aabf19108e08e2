#!/usr/bin/env bash
# Substitui a pasta de fontes do Windows (%WINDIR%\Fonts) fora do Windows: instala as fontes Liberation
# (métricas iguais às de Arial e Courier New) e as liga em ~/.fonts com os nomes de arquivo que
# 004 Documentos/FontesWindows.cs lê. No Linux, Environment.SpecialFolder.Fonts é ~/.fonts (só quando a
# pasta existe). Pode ser executado de novo sem efeito.
set -euo pipefail

pacote=fonts-liberation

if ! dpkg-query -W -f='${Status}' "$pacote" 2>/dev/null | grep -q 'install ok installed'; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "$pacote"
fi

# arquivo lido pelo FontesWindows -> arquivo do pacote
declare -A fontes=(
    [arial.ttf]=LiberationSans-Regular.ttf
    [arialbd.ttf]=LiberationSans-Bold.ttf
    [ariali.ttf]=LiberationSans-Italic.ttf
    [arialbi.ttf]=LiberationSans-BoldItalic.ttf
    [micross.ttf]=LiberationSans-Regular.ttf
    [cour.ttf]=LiberationMono-Regular.ttf
    [courbd.ttf]=LiberationMono-Bold.ttf
)

pasta="$HOME/.fonts"
mkdir -p "$pasta"

arquivos=$(dpkg-query -L "$pacote")
for nome in "${!fontes[@]}"; do
    origem=$(grep -m1 "/${fontes[$nome]}\$" <<<"$arquivos" || true)
    if [[ -z "$origem" || ! -f "$origem" ]]; then
        echo "instalar-fontes: ${fontes[$nome]} não encontrado no pacote $pacote" >&2
        exit 1
    fi
    ln -sfn "$origem" "$pasta/$nome"
done

echo "instalar-fontes: fontes ligadas em $pasta"
