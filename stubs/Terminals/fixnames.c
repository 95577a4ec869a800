/*
 * Build helper for the DFComDLL.dll stand-in (not a stand-in itself): the linker cannot export
 * names with '@' (it reads them as symbol versions), so the library is linked with '$' in their
 * place and this tool renames them in .dynstr to the decorated stdcall names (_Name@bytes) the
 * TService imports, then rebuilds the SysV symbol hash table. Usage: fixnames lib.so
 */
#include <elf.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned long elf_hash(const unsigned char *name)
{
    unsigned long h = 0, g;
    while (*name) {
        h = (h << 4) + *name++;
        if ((g = h & 0xf0000000)) h ^= g >> 24;
        h &= ~g;
    }
    return h;
}

int main(int argc, char **argv)
{
    if (argc != 2) return fprintf(stderr, "usage: fixnames lib.so\n"), 2;
    FILE *f = fopen(argv[1], "r+b");
    if (!f) return perror(argv[1]), 1;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    unsigned char *img = malloc(size);
    rewind(f);
    if (fread(img, 1, size, f) != (size_t)size) return fprintf(stderr, "read failed\n"), 1;
    Elf64_Ehdr *eh = (Elf64_Ehdr *)img;
    if (memcmp(eh->e_ident, ELFMAG, SELFMAG) || eh->e_ident[EI_CLASS] != ELFCLASS64) return fprintf(stderr, "not ELF64\n"), 1;
    Elf64_Shdr *sh = (Elf64_Shdr *)(img + eh->e_shoff), *dynsym = NULL, *hash = NULL;
    for (int i = 0; i < eh->e_shnum; i++) {
        if (sh[i].sh_type == SHT_DYNSYM) dynsym = &sh[i];
        if (sh[i].sh_type == SHT_GNU_HASH) return fprintf(stderr, "link with --hash-style=sysv\n"), 1;
        if (sh[i].sh_type == SHT_HASH) hash = &sh[i];
    }
    if (!dynsym || !hash) return fprintf(stderr, "no .dynsym/.hash\n"), 1;
    char *str = (char *)img + sh[dynsym->sh_link].sh_offset;
    Elf64_Sym *sym = (Elf64_Sym *)(img + dynsym->sh_offset);
    size_t nsym = dynsym->sh_size / sizeof *sym;
    Elf32_Word *ht = (Elf32_Word *)(img + hash->sh_offset), nb = ht[0], *bucket = ht + 2, *chain = bucket + nb;
    int renamed = 0;
    for (size_t i = 1; i < nsym; i++) {
        char *name = str + sym[i].st_name, *d = strchr(name, '$');
        if (d && !strncmp(name, "_DFC", 4)) { *d = '@'; renamed++; }
    }
    memset(bucket, 0, nb * sizeof *bucket);
    memset(chain, 0, ht[1] * sizeof *chain);
    for (size_t i = nsym - 1; i >= 1; i--) {
        Elf32_Word b = elf_hash((unsigned char *)str + sym[i].st_name) % nb;
        chain[i] = bucket[b];
        bucket[b] = i;
    }
    rewind(f);
    fwrite(img, 1, size, f);
    fclose(f);
    printf("fixnames: %d names renamed in %s\n", renamed, argv[1]);
    return 0;
}
