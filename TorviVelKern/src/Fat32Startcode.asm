; Startcode eines FAT32-Datenträgers (Engine.Fat32Startcode, höchstens 420 Bytes ab Offset 90).
; Übersetzen: nasm -f bin Fat32Startcode.asm -o Fat32Startcode.bin
; Meldet, dass der Datenträger nicht startbar ist, wartet auf eine Taste und lässt die
; Firmware das nächste Gerät versuchen.

        bits 16
        org 0x7C00 + 90

        cli
        xor ax, ax
        mov ds, ax
        mov ss, ax
        mov sp, 0x7C00
        sti
        cld
        mov si, text
zeigen:
        lodsb
        test al, al
        jz taste
        mov ah, 0x0E
        mov bx, 7
        int 0x10
        jmp zeigen
taste:
        xor ah, ah
        int 0x16
        int 0x18                        ; nächstes Startgerät
        int 0x19

text:   db "Dieser Datentr", 0x84, "ger ist nicht startbar.", 13, 10       ; 0x84 = ä (Codepage 437)
        db "Weiter mit einer Taste.", 13, 10, 0
