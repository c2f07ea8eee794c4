; Eigener MBR-Startcode (Engine.LanvedorStartcode, höchstens 440 Bytes).
; Übersetzen: nasm -f bin Startcode.asm -o Startcode.bin
; Verschiebt sich nach 0000:0600, lädt den ersten Sektor der aktiven Partition nach
; 0000:7C00 (INT 13h-Erweiterungen, sonst CHS), prüft 55AA und springt hin:
; DL = Laufwerk, DS:SI = Eintrag der Partition.

        bits 16
        org 0x600

        cli
        xor ax, ax
        mov ss, ax
        mov sp, 0x7C00
        mov ds, ax
        mov es, ax
        sti
        cld
        mov si, 0x7C00
        mov di, 0x600
        mov cx, 256
        rep movsw
        jmp 0:weiter

weiter:
        mov [laufwerk], dl
        mov si, 0x600 + 446             ; Partitionstabelle
        mov cx, 4
suchen:
        cmp byte [si], 0x80
        je gefunden
        add si, 16
        loop suchen
        mov si, t_keine
        jmp melden

gefunden:
        mov ah, 0x41                    ; Erweiterungen vorhanden?
        mov bx, 0x55AA
        int 0x13
        jc chs
        cmp bx, 0xAA55
        jne chs
        test cl, 1
        jz chs
        mov ax, [si + 8]                ; LBA des ersten Sektors
        mov [dap + 8], ax
        mov ax, [si + 10]
        mov [dap + 10], ax
        push si
        mov si, dap
        mov dl, [laufwerk]
        mov ah, 0x42
        int 0x13
        pop si
        jc lesefehler
        jmp pruefen

chs:
        mov dl, [laufwerk]
        mov dh, [si + 1]                ; Kopf
        mov cx, [si + 2]                ; Sektor und Zylinder
        mov bx, 0x7C00
        mov ax, 0x0201
        int 0x13
        jc lesefehler

pruefen:
        cmp word [0x7DFE], 0xAA55
        jne kein_start
        mov dl, [laufwerk]
        jmp 0:0x7C00

lesefehler:
        mov si, t_lesen
        jmp melden
kein_start:
        mov si, t_start

melden:                                 ; Text bei SI ausgeben, dann stehen bleiben
        lodsb
        test al, al
        jz halt
        mov ah, 0x0E
        mov bx, 7
        int 0x10
        jmp melden
halt:
        hlt
        jmp halt

dap:    db 0x10, 0
        dw 1, 0x7C00, 0                 ; ein Sektor nach 0000:7C00
        dd 0, 0                         ; LBA
laufwerk:
        db 0x80
t_keine:
        db "Keine aktive Partition.", 13, 10, 0
t_lesen:
        db "Fehler beim Laden der Partition.", 13, 10, 0
t_start:
        db "Die aktive Partition ist nicht startbar.", 13, 10, 0
