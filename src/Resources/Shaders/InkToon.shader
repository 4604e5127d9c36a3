Shader "Ancient/InkToon"
{
    // Blank placeholder: the real shader is engine art and is not part of this repository.
}
