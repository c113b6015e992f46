#!/usr/bin/env bash
# Stand-in for a smart card: makes a test CA and two card certificates with private keys, and puts
# the cards into the current user's certificate store under Mono, with the CA trusted. "Card User"
# is issued by the CA; "Self Signed Card" signs itself, so CA validation turns it away.
# The store lies under $XDG_CONFIG_HOME/.mono (else ~/.config/.mono): XDG_CONFIG_HOME chooses it.
set -eu
config=${XDG_CONFIG_HOME:-$HOME/.config}
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"

# Mono loses a store certificate's private key when its private exponent is shorter than its
# modulus, so such a key is made anew.
card_key() {
    while openssl genrsa -out "$1" 2048 2>/dev/null
          [ "$(openssl rsa -in "$1" -noout -text | sed -n '/^privateExponent/,/^prime1/p' | sed '1d;$d' | tr -d ' :\n' | sed 's/^00//' | wc -c)" -ne 512 ]
    do :; done
}

openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Test Card CA" -keyout ca.key -out ca.pem \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
card_key card.key
openssl req -new -key card.key -subj "/CN=Card User" -out card.csr
openssl x509 -req -in card.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 365 -out card.pem 2>/dev/null
card_key self.key
openssl req -x509 -key self.key -days 365 -subj "/CN=Self Signed Card" -out self.pem

for card in card self; do
    openssl pkcs12 -export -in $card.pem -inkey $card.key -passout pass:card \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out $card.pfx
    certmgr -add -c -p card My $card.pfx >/dev/null
done

trust="$config/.mono/new-certs/Trust"
mkdir -p "$trust"
cp ca.pem "$trust/$(openssl x509 -noout -subject_hash -in ca.pem).0"
echo "Cards in $config/.mono/certs/My, CA trusted in $trust"
